/*
 * Keeps a salesperson's unsaved sales documents as drafts and can turn one into an issued
 * document. The write methods run inside unitOfWork.ExecuteAsync and share the same
 * SalesDbContext. CreateAsync and UpdateAsync pass the request to ApplyAsync, which validates the
 * customer, point of sale, dates, currency and period, prepares lines, works out totals and writes
 * everything onto the draft. ToRequest rebuilds a DirectSaleRequest from a stored draft. GetAsync
 * uses it for display and ApproveAsync uses it for issuing. LoadAsync is the shared lookup behind
 * every single-draft method.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Domain;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

/// <summary>Units of work on the salesperson's open documents.</summary>
public sealed class DocumentDraftService(SalesDbContext db,
    IUnitOfWork unitOfWork,
    DirectSaleService sales,
    DocumentPoints points,
    ICurrentUser user,
    SalesCalculation calculation,
    TimeProvider clock,
    IDocumentTypeAvailability documentTypes,
    DocumentRates rates,
    LinePriceSources priceSources)
{
    /// <summary>
    /// Reads at most 500 drafts without tracking, most recently updated first. Lines are included
    /// only so each summary can report their count.
    /// </summary>
    public async Task<IReadOnlyList<DocumentDraftSummaryDto>> ListAsync(CancellationToken cancellationToken) =>
        await db.Drafts.AsNoTracking()
            .Include(d => d.Lines)
            .OrderByDescending(d => d.UpdatedAt)
            .Take(500)
            .ToListAsync(cancellationToken)
        is var drafts
            ? [.. drafts.Select(d => new DocumentDraftSummaryDto(d.Id, d.Type, d.CustomerName, d.Lines.Count, d.NetTotal, d.GrossTotal, d.UpdatedAt, d.UpdatedBy)
                { CustomerId = d.CustomerId, Currency = d.Currency })]
            : [];

    /// <summary>What a form should open with before a draft has been saved anywhere.</summary>
    public DateOnly IssueDay(DateOnly? chosen) => sales.IssueDay(chosen);

    /// <summary>
    /// One draft with its lines, in the shape of a sale request —
    /// with the line prices resolved when the draft has no currency.
    /// </summary>
    public async Task<DocumentDraftDto> GetAsync(Guid id, CancellationToken cancellationToken)
    {
        // GetAsync saves nothing, so the draft is loaded untracked.
        var draft = await LoadAsync(id, tracking: false, cancellationToken);
        var request = ToRequest(draft);
        // Prices are resolved only for drafts without a currency. A draft with a currency comes
        // back with its stored line prices.
        if (string.IsNullOrWhiteSpace(request.Currency))
        {
            // With no customer the tax id stays null, and DefaultsAsync(...).For then picks a
            // basis by document type alone.
            var taxId = request.CustomerId is { } customerId
                ? await db.Customers.AsNoTracking().Where(c => c.Id == customerId).Select(c => c.TaxId).SingleOrDefaultAsync(cancellationToken)
                : null;
            var basis = request.PriceBasis ?? (await calculation.DefaultsAsync(cancellationToken)).For(draft.Type, taxId);
            // The same request.Lines list that is returned in the DTO is handed to ResolveAsync.
            await priceSources.ResolveAsync(request.CustomerId, sales.IssueDay(request.IssueDate), basis, null, request.Lines, cancellationToken);
        }
        return new DocumentDraftDto(draft.Id, request, draft.CustomerName, draft.UpdatedAt, draft.UpdatedBy);
    }

    public Task<Guid> CreateAsync(DirectSaleRequest request, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            // The document type must be enabled before a draft of that type can be created.
            await documentTypes.EnsureEnabledAsync(SalesDocumentTypes.For(request.Type), ct);
            var draft = SalesDocumentDraft.Create(request.Type, clock.GetUtcNow());
            await ApplyAsync(draft, request, ct);
            // The draft is added only after ApplyAsync returns, so a validation exception leaves
            // nothing added to the context.
            db.Drafts.Add(draft);
            return draft.Id;
        }, cancellationToken);

    public Task UpdateAsync(Guid id, DirectSaleRequest request, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            var draft = await LoadAsync(id, tracking: true, ct);
            // A draft's type cannot change after creation; sending a different type raises
            // document_draft_type_fixed.
            if (request.Type != draft.Type) throw new DomainException("document_draft_type_fixed");
            await ApplyAsync(draft, request, ct);
        }, cancellationToken);

    public Task DeleteAsync(Guid id, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            // Loaded with tracking so the context can mark the draft and its included lines for
            // removal.
            db.Drafts.Remove(await LoadAsync(id, tracking: true, ct));
        }, cancellationToken);

    /// <summary>Settles a draft the way the screen intended — the cash receipt, its printer and the chosen payment method — and issues it in one step.</summary>
    public Task<SalesDocument> ApproveAsync(Guid id, ApproveDraftRequest approval, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            var draft = await LoadAsync(id, tracking: true, ct);
            var request = ToRequest(draft);
            // Paid amount and receipt printer always come from the approval, even when null. The
            // payment method replaces the draft's only when it is not blank.
            request.PaidAmount = approval.PaidAmount;
            request.ReceiptPrinterId = approval.ReceiptPrinterId;
            if (!string.IsNullOrWhiteSpace(approval.PaymentMethod)) request.PaymentMethod = approval.PaymentMethod;
            var document = await sales.IssueAsync(request, ct);
            // The draft is removed only after IssueAsync returns, so a failed issue leaves the
            // draft in place.
            db.Drafts.Remove(draft);
            return document;
        }, cancellationToken);

    private async Task ApplyAsync(SalesDocumentDraft draft, DirectSaleRequest request, CancellationToken ct)
    {
        Customer? customer = null;
        if (request.CustomerId is { } customerId)
        {
            // An inactive customer is treated the same as a missing one and raises
            // customer_unknown.
            customer = await db.Customers.AsNoTracking().Where(c => c.Id == customerId && c.IsActive).SingleOrDefaultAsync(ct)
                       ?? throw new DomainException("customer_unknown");
            if (!customer.IsRecipient) throw new DomainException("customer_not_recipient");
        }

        var point = await points.RequireAsync(request.PointOfSaleId, request.WarehouseId, false, ct);
        var issueDay = sales.IssueDay(request.IssueDate);
        // The due date is checked against the resolved issue day. For example, an issue day of the
        // 10th with a due day of the 9th throws, while the same day passes.
        if (request.DueDate is { } dueDay && dueDay < issueDay) throw new DomainException("document_due_before_issue");
        // A null currency decides two things later: whether line prices are resolved and whether
        // an exchange rate is kept.
        var currency = await rates.CurrencyAsync(request.Currency, request.Type, ct);
        DocumentRates.EnsureSoldOn(issueDay, request.SoldOn);
        // Only invoice drafts carry a checked period. Other types store none.
        var period = request.Type is SalesDocumentType.Invoice
            ? SalesDocument.CheckPeriod(request.Type, request.PeriodFrom, request.PeriodTo, request.SoldOn, issueDay)
            : (PeriodFrom: null, PeriodTo: null);
        // For non-invoice types period.To is null here.
        DocumentRates.EnsurePeriod(issueDay, period.To);
        // An empty line list skips PrepareLinesAsync, and totals are then computed over no lines.
        var prepared = request.Lines.Count == 0 ? [] : await sales.PrepareLinesAsync(request.Lines, issueDay, ct);
        var defaults = await calculation.DefaultsAsync(ct);
        // Same precedence as in GetAsync: a stored or requested basis wins over the defaults.
        var basis = request.PriceBasis ?? defaults.For(draft.Type, customer?.TaxId);
        // The discount comes from the request first, then the customer, then zero. For example,
        // with no request discount and a customer at 5, the discount is 5.
        var discount = request.DiscountPercent ?? customer?.DiscountPercent ?? 0m;
        // This runs after prepared was built from request.Lines, and totals are computed from
        // prepared.
        if (currency is null) await priceSources.ResolveAsync(request.CustomerId, issueDay, basis, null, request.Lines, ct);
        var totals = SalesCalculation.Totals(prepared.Select(p => SalesCalculation.LineInput(p.Line, p.Product.Name, p.CustomFields, basis, discount, defaults.Discounts)),
            basis, defaults.Vat);

        // The header keeps request.IssueDate as sent, not the resolved issueDay, and stores a
        // blank payment method as null. PeriodTo is kept only when a checked PeriodFrom exists,
        // and the exchange rate is dropped when there is no currency.
        draft.Update(
            new DraftHeader(
                customer?.Id,
                customer?.Name,
                point.Id,
                request.WarehouseId,
                string.IsNullOrWhiteSpace(request.PaymentMethod) ? null : request.PaymentMethod,
                request.IssueDate,
                request.DueDate,
                request.CustomerOrderNumber,
                request.DiscountPercent,
                request.PriceBasis,
                request.Notes) { SoldOn = request.Type == SalesDocumentType.Invoice ? request.SoldOn : null, PeriodFrom = period.From, PeriodTo = period.From is null ? null : request.PeriodTo, Currency = currency, ExchangeRate = currency is null ? null : request.ExchangeRate },
            prepared.Select(p => new DraftLineData(
                p.Line.ProductId,
                p.Line.Quantity,
                p.Line.NetPrice,
                p.Line.VatRate,
                p.CustomFields,
                p.Line.Name,
                p.Line.Description,
                p.Line.ListPrice,
                p.Line.DiscountPercent,
                p.Line.VatCode)).ToList(),
            (totals.NetTotal, totals.GrossTotal),
            user.UserName,
            clock.GetUtcNow());
    }

    /// <summary>
    /// Lines are emitted in their stored Order. Each line's CustomFields JSON is deserialized into
    /// a dictionary, and a JSON null becomes an empty one.
    /// </summary>
    private static DirectSaleRequest ToRequest(SalesDocumentDraft draft) =>
        new()
        {
            Type = draft.Type,
            CustomerId = draft.CustomerId,
            PointOfSaleId = draft.PointOfSaleId,
            WarehouseId = draft.WarehouseId,
            PaymentMethod = draft.PaymentMethod,
            IssueDate = draft.IssueDate,
            DueDate = draft.DueDate,
            CustomerOrderNumber = draft.CustomerOrderNumber,
            DiscountPercent = draft.DiscountPercent,
            PriceBasis = draft.PriceBasis,
            Notes = draft.Notes,
            SoldOn = draft.SoldOn,
            PeriodFrom = draft.PeriodFrom,
            PeriodTo = draft.PeriodTo,
            Currency = draft.Currency,
            ExchangeRate = draft.ExchangeRate,
            Lines = [.. draft.Lines.OrderBy(l => l.Order).Select(l => new SalesOrderLineRequest
            {
                ProductId = l.ProductId,
                Quantity = l.Quantity,
                NetPrice = l.NetPrice,
                VatRate = l.VatRate,
                VatCode = l.VatCode,
                Name = l.Name,
                Description = l.Description,
                ListPrice = l.ListPrice,
                DiscountPercent = l.DiscountPercent,
                CustomFields = JsonSerializer.Deserialize<Dictionary<string, string>>(l.CustomFields) ?? [],
            })]
        };

    /// <summary>
    /// Callers that modify or remove the draft pass tracking true so the context sees their
    /// changes. A missing id raises NotFoundException naming SalesDocumentDraft.
    /// </summary>
    private async Task<SalesDocumentDraft> LoadAsync(Guid id, bool tracking, CancellationToken cancellationToken)
    {
        var query = db.Drafts.Include(d => d.Lines);
        return await (tracking ? query : query.AsNoTracking()).SingleOrDefaultAsync(d => d.Id == id, cancellationToken)
               ?? throw new NotFoundException(nameof(SalesDocumentDraft), id);
    }
}
