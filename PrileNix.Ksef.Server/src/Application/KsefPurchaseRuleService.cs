/*
 * Manages per-seller rules for KSeF purchase invoices, which are stored in the KSeF database
 * context. Reads return DTOs whose cost category and point-of-sale names are resolved from the
 * cost register and the point-of-sale directory. Create, update and delete run inside the unit of
 * work. They and RememberAsync all pass through SetAsync, which validates cost references before
 * rule.Set stamps the current user and UTC time. RememberAsync adds or changes a rule from a
 * registered cost without opening a unit of work itself. RequestAsync turns a rule back into a
 * cost request.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Finance.Contracts;
using PrileNix.Ksef.Contracts;
using PrileNix.Ksef.Server.Domain;
using PrileNix.Ksef.Server.Infrastructure;
using PrileNix.Sales.Contracts;

namespace PrileNix.Ksef.Server.Application;

public sealed class KsefPurchaseRuleService
{
    private readonly KsefDbContext db;
    private readonly IUnitOfWork unitOfWork;
    private readonly ICostRegister costs;
    private readonly IPointOfSaleDirectory points;
    private readonly ICurrentUser currentUser;
    private readonly TimeProvider clock;

    public KsefPurchaseRuleService(
        KsefDbContext db, IUnitOfWork unitOfWork, ICostRegister costs, IPointOfSaleDirectory points,
        ICurrentUser currentUser, TimeProvider clock)
    {
        this.db = db;
        this.unitOfWork = unitOfWork;
        this.costs = costs;
        this.points = points;
        this.currentUser = currentUser;
        this.clock = clock;
    }

    public async Task<IReadOnlyList<KsefPurchaseRuleDto>> ListAsync(CancellationToken cancellationToken)
    {
        // Rules are loaded untracked and sorted after mapping, in memory, by seller name using the
        // current culture and ignoring case.
        var rules = await db.PurchaseRules.AsNoTracking().ToListAsync(cancellationToken);
        return (await MapAsync(rules, cancellationToken))
            .OrderBy(r => r.SellerName, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public async Task<KsefPurchaseRuleDto?> FindAsync(string nip, CancellationToken cancellationToken)
    {
        var number = KsefPurchaseRules.NormalizeNip(nip);
        // The NIP is normalized so it matches the stored form; SingleOrDefaultAsync throws if more
        // than one rule carries that number.
        var rule = await db.PurchaseRules.AsNoTracking().SingleOrDefaultAsync(r => r.SellerNip == number, cancellationToken);
        return rule is null ? null : (await MapAsync([rule], cancellationToken))[0];
    }

    public Task<Guid> CreateAsync(SaveKsefPurchaseRuleRequest request, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            var rule = new KsefPurchaseRule(request.SellerNip);
            // The duplicate check uses the number as the rule's constructor stored it, not the raw
            // request value.
            if (await db.PurchaseRules.AnyAsync(r => r.SellerNip == rule.SellerNip, ct))
                throw new DomainException("ksef_purchase_rule_exists", rule.SellerNip);

            // Numer, który nie jest poprawnym NIP-em, przyjmujemy tylko wtedy, gdy nosi go
            // już któraś z faktur zakupu.
            if (!KsefAnonymizer.IsValidNip(rule.SellerNip) &&
                !await db.Purchases.AnyAsync(p => p.SellerNip == rule.SellerNip, ct))
                throw new DomainException("ksef_purchase_rule_nip", request.SellerNip);

            // Validation runs before Add, so a rejected request never leaves a new rule tracked by
            // the context.
            await SetAsync(rule, request, ct);
            db.PurchaseRules.Add(rule);
            return rule.Id;
        }, cancellationToken);

    public Task UpdateAsync(Guid id, SaveKsefPurchaseRuleRequest request, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            // Loaded with tracking so the changes SetAsync makes to the rule are seen by the
            // context.
            var rule = await db.PurchaseRules.SingleOrDefaultAsync(r => r.Id == id, ct)
                ?? throw new NotFoundException(nameof(KsefPurchaseRule), id);
            await SetAsync(rule, request, ct);
        }, cancellationToken);

    public Task DeleteAsync(Guid id, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            var rule = await db.PurchaseRules.SingleOrDefaultAsync(r => r.Id == id, ct)
                ?? throw new NotFoundException(nameof(KsefPurchaseRule), id);
            db.PurchaseRules.Remove(rule);
        }, cancellationToken);

    // Odliczenie i punkt sprzedaży zgodne z domyślnymi nie są zapamiętywane w regule.
    internal async Task RememberAsync(
        KsefPurchase purchase, KsefRegisterCostRequest request, CancellationToken cancellationToken)
    {
        // The category is needed to compute the default deduction below; it is null when no
        // category is given or the id is unknown.
        var category = await CategoryAsync(request.CategoryId, cancellationToken);

        var nip = KsefPurchaseRules.NormalizeNip(purchase.SellerNip);
        var rule = await db.PurchaseRules.SingleOrDefaultAsync(r => r.SellerNip == nip, cancellationToken);
        // Unlike CreateAsync, no NIP validity or duplicate error here: an existing rule for the
        // seller is reused, otherwise a new one is added.
        if (rule is null)
        {
            rule = new KsefPurchaseRule(purchase.SellerNip);
            db.PurchaseRules.Add(rule);
        }

        // Kind is forced to Cost. Values equal to the defaults are stored as null, so RequestAsync
        // derives them again later. A 620-character description keeps its first 500 characters.
        await SetAsync(rule, new SaveKsefPurchaseRuleRequest
        {
            SellerName = purchase.SellerName,
            Kind = KsefPurchaseKind.Cost,
            CategoryId = request.CategoryId,
            Deduction = request.Deduction == KsefPurchaseRules.Deduction(null, category)
                ? null : request.Deduction,
            PointOfSaleId = request.PointOfSaleId == await OnlyCentreAsync(cancellationToken)
                ? null : request.PointOfSaleId,
            Description = request.Description?.Length > 500 ? request.Description[..500] : request.Description,
            AutoRegister = request.AutoRegister
        }, cancellationToken);
    }

    /// <summary>
    /// A rule without a point of sale gets the only point of sale when exactly one can be
    /// determined, otherwise null.
    /// </summary>
    internal async Task<KsefRegisterCostRequest> RequestAsync(KsefPurchaseRule rule, CancellationToken cancellationToken) => new()
    {
        CategoryId = rule.CategoryId,
        Deduction = rule.Deduction,
        PointOfSaleId = rule.PointOfSaleId ?? await OnlyCentreAsync(cancellationToken),
        Description = rule.Description
    };

    /// <summary>
    /// Fetches the whole category list and picks the match, so an unknown id gives null rather than
    /// an error.
    /// </summary>
    internal async Task<CostCategoryDto?> CategoryAsync(Guid? id, CancellationToken cancellationToken) =>
        id is null ? null : (await costs.GetCategoriesAsync(cancellationToken)).FirstOrDefault(c => c.Id == id);

    // Gdy reguła nie wskazuje punktu, używany jest jedyny punkt sprzedaży, o ile taki jest.
    private async Task<Guid?> OnlyCentreAsync(CancellationToken cancellationToken) =>
        KsefPurchaseRules.OnlyCentre(await CentresAsync(cancellationToken));

    /// <summary>
    /// Inactive points are kept (IsActive is only copied), so validation and name lookups also
    /// match inactive points.
    /// </summary>
    private async Task<List<CostCentreDto>> CentresAsync(CancellationToken cancellationToken) =>
        (await points.GetAllAsync(cancellationToken))
            .Select(p => new CostCentreDto(p.Id, p.Code, p.Name, p.IsActive)).ToList();

    private async Task SetAsync(KsefPurchaseRule rule, SaveKsefPurchaseRuleRequest request, CancellationToken ct)
    {
        // References are checked only for Cost rules; other kinds pass their ids to rule.Set
        // unchecked, and null ids are always accepted.
        if (request.Kind == KsefPurchaseKind.Cost)
        {
            if (request.CategoryId is { } categoryId && await CategoryAsync(categoryId, ct) is null)
                throw new DomainException("cost_category_unknown");
            if (request.PointOfSaleId is { } pointId && (await CentresAsync(ct)).All(c => c.Id != pointId))
                throw new DomainException("point_of_sale_unknown");
        }

        rule.Set(request, currentUser.UserName, clock.GetUtcNow());
    }

    private async Task<List<KsefPurchaseRuleDto>> MapAsync(
        IReadOnlyList<KsefPurchaseRule> rules, CancellationToken ct)
    {
        // Słowniki nazw po identyfikatorze.
        var categories = rules.Any(r => r.CategoryId.HasValue)
            ? (await costs.GetCategoriesAsync(ct)).ToDictionary(c => c.Id) : [];
        // As with categories, points are fetched only if some rule references one; otherwise an
        // empty dictionary avoids the directory call.
        var centres = rules.Any(r => r.PointOfSaleId.HasValue)
            ? (await CentresAsync(ct)).ToDictionary(c => c.Id) : [];

        return rules.Select(r =>
        {
            // An id that no longer resolves yields a null name instead of failing the whole list.
            var category = r.CategoryId is { } categoryId ? categories.GetValueOrDefault(categoryId) : null;
            var point = r.PointOfSaleId is { } pointId ? centres.GetValueOrDefault(pointId) : null;
            // Both the stored deduction and the effective one derived from it and the category are
            // returned.
            return new KsefPurchaseRuleDto(
                r.Id, r.SellerNip, r.SellerName, r.Kind, r.CategoryId, category?.Name,
                r.Deduction, KsefPurchaseRules.Deduction(r.Deduction, category),
                r.PointOfSaleId, point?.Name, r.Description, r.AutoRegister, r.IsActive,
                r.UpdatedBy, r.UpdatedAt);
        }).ToList();
    }
}
