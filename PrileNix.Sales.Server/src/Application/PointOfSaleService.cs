/*
 * Administers points of sale in the sales database and resolves the point for a new sales
 * document. Reads use AsNoTracking queries; writes change tracked entities inside
 * unitOfWork.ExecuteAsync. CreateAsync and UpdateAsync both go through ApplyAsync, which checks
 * warehouses against the stock query, keeps each warehouse to one point, checks users against the
 * user directory, and only then changes the entity. User display names and the company address
 * come from the user directory and company profile, not from this database.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Inventory.Contracts;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Domain;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

/// <summary>
/// Správa prodejních míst a příslušnosti uživatelů (administrace) a odvození
/// místa prodeje pro prodejní doklady.
/// </summary>
public sealed class PointOfSaleService
{
    private readonly SalesDbContext db;
    private readonly IUnitOfWork unitOfWork;
    private readonly IStockQuery stock;
    private readonly IUserDirectory users;
    private readonly INumberSequence numbers;
    private readonly ICompanyProfile company;

    public PointOfSaleService(SalesDbContext db, IUnitOfWork unitOfWork, IStockQuery stock,
	                              IUserDirectory users, INumberSequence numbers, ICompanyProfile company)
    {
        this.db = db;
        this.unitOfWork = unitOfWork;
        this.stock = stock;
        this.users = users;
        this.numbers = numbers;
        this.company = company;
    }

    public async Task<IReadOnlyList<PointOfSaleDto>> GetAllAsync(CancellationToken cancellationToken)
    {
        var points = await db.PointsOfSale.AsNoTracking()
            .Include(p => p.Users)
            .Include(p => p.Warehouses)
            .OrderBy(p => p.Order).ThenBy(p => p.Code)
            .ToListAsync(cancellationToken);

        // Jména uživatelů — fasáda je vrací hromadně.
        var directory = await users.GetUsersAsync(cancellationToken);
        // ToDictionary throws if the directory returns the same Id twice. Assigned users missing
        // from the directory are shown as "?".
        var names = directory.ToDictionary(u => u.Id, u => u.DisplayName);
        // Fetched once and passed to every point's EffectiveAddress. Its lines are joined with ",
        // " into a single display string.
        var info = await company.GetAsync(cancellationToken);

        return points.Select(p => new PointOfSaleDto(
            p.Id, p.Code, p.Name, p.WarehouseId,
            p.UseCompanyAddress, p.Street, p.PostalCode, p.City, p.Country,
            string.Join(", ", p.EffectiveAddress(info).Lines()), p.IsActive, p.Order,
            p.Users.Select(u => new PointOfSaleUserDto(
                    u.UserId, names.GetValueOrDefault(u.UserId, "?")))
                .OrderBy(u => u.UserName)
                .ToList())
        {
            // These two values are set by object initializer, not by the record constructor, so
            // they must be assigned here.
            WarehouseIds = p.WarehouseIds,
            IssuesReceipts = p.IssuesReceipts
        }).ToList();
    }

    /// <summary>
    /// Includes inactive points. The default is the first point, in Order/Code order, for which
    /// IsDefaultOf is true, or null if there is none.
    /// </summary>
    public async Task<UserPointsOfSaleDto> GetOfUserAsync(Guid userId, CancellationToken cancellationToken)
    {
        var points = await db.PointsOfSale.AsNoTracking()
            .Include(p => p.Users)
            .Where(p => p.Users.Any(u => u.UserId == userId))
            .OrderBy(p => p.Order).ThenBy(p => p.Code)
            .ToListAsync(cancellationToken);

        return new UserPointsOfSaleDto(
            points.Select(p => p.Id).ToList(), points.FirstOrDefault(p => p.IsDefaultOf(userId))?.Id);
    }

    /// <summary>
    /// The user must exist in the directory, and every requested id must match an existing point.
    /// </summary>
    public Task SetOfUserAsync(Guid userId, SaveUserPointsOfSaleRequest request, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            var knownUsers = await users.GetUsersAsync(ct);
            if (knownUsers.All(u => u.Id != userId))
            {
                throw new NotFoundException("User", userId);
            }

            var points = await db.PointsOfSale.Include(p => p.Users).ToListAsync(ct);
            // The default must be one of the requested points. For example, PointIds {A} with
            // DefaultId B is rejected, while a null DefaultId leaves the user with no default.
            if (request.PointIds.Any(id => points.All(p => p.Id != id))
                || (request.DefaultId is { } def && !request.PointIds.Contains(def)))
            {
                throw new DomainException("point_of_sale_unknown");
            }
            // First pass: for points where the user is currently default but which are not the new
            // default, the flag is cleared and membership is set from PointIds. This is saved
            // before the second pass marks the new default.
            foreach (var p in points.Where(p => p.IsDefaultOf(userId) && p.Id != request.DefaultId))
            {
                p.SetUser(userId, request.PointIds.Contains(p.Id), isDefault: false);
            }
            await db.SaveChangesAsync(ct);
            // Every loaded point is visited, so points absent from PointIds lose the user. An
            // empty PointIds removes the user from all points.
            foreach (var p in points)
            {
                p.SetUser(userId, request.PointIds.Contains(p.Id), isDefault: p.Id == request.DefaultId);
            }
        }, cancellationToken);

    /// <summary>
    /// Only active points are returned. OrderByDescending is stable, so the default point comes
    /// first and the rest keep the Order/Code order from the query.
    /// </summary>
    public async Task<IReadOnlyList<MyPointOfSaleDto>> GetForUserAsync(Guid userId, CancellationToken cancellationToken)
    {
        var points = await db.PointsOfSale.AsNoTracking()
            .Include(p => p.Warehouses)
            .Include(p => p.Users)
            .Where(p => p.IsActive && p.Users.Any(u => u.UserId == userId))
            .OrderBy(p => p.Order).ThenBy(p => p.Code)
            .ToListAsync(cancellationToken);

        return points.OrderByDescending(p => p.IsDefaultOf(userId))
            .Select(p => new MyPointOfSaleDto(p.Id, p.Code, p.Name, p.WarehouseId)
            {
                WarehouseIds = p.WarehouseIds,
                IssuesReceipts = p.IssuesReceipts
            })
            .ToList();
    }

    /// <summary>Sklady, které smí použít dokumenty uživatele. <c>null</c> = bez omezení.</summary>
    public async Task<IReadOnlySet<Guid>?> WarehousesOfUserAsync(Guid userId, CancellationToken cancellationToken)
    {
        var points = await db.PointsOfSale.AsNoTracking().Include(p => p.Warehouses)
            .Where(p => p.IsActive && p.Users.Any(u => u.UserId == userId))
            .ToListAsync(cancellationToken);
        // No active point means no restriction and returns null. Otherwise the result is the union
        // of warehouses, e.g. points holding {W1, W2} and {W3} give {W1, W2, W3}.
        return points.Count == 0 ? null : points.SelectMany(p => p.WarehouseIds).ToHashSet();
    }

    public Task<Guid> CreateAsync(SavePointOfSaleRequest request, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            // The code is trimmed and upper-cased before the uniqueness check, so " ab1 " is
            // stored and compared as "AB1".
            var code = request.Code.Trim().ToUpperInvariant();
            // Kód je identifikátor bodu — unikátní musí být.
            if (await db.PointsOfSale.AnyAsync(p => p.Code == code, ct))
            {
                throw new DomainException("point_of_sale_code_taken", code);
            }
            // ApplyAsync validates before Add. A rejected request throws before the point joins
            // the context.
            var point = new PointOfSale(code, request.Name, request.WarehouseId);
            await ApplyAsync(point, request, ct);
            db.PointsOfSale.Add(point);
            return point.Id;
        }, cancellationToken);

    public Task UpdateAsync(Guid id, SavePointOfSaleRequest request, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            // Loaded tracked, with users and warehouses, so ApplyAsync's setters work on the
            // current collections.
            var point = await db.PointsOfSale.Include(p => p.Users).Include(p => p.Warehouses)
                .SingleOrDefaultAsync(p => p.Id == id, ct) ?? throw new NotFoundException(nameof(PointOfSale), id);

            // Kód může zůstat beze změny (klient ho nemusí poslat).
            var code = (request.Code ?? "").Trim().ToUpperInvariant();
            // An empty or unchanged code skips both checks. The check that the old code is used in
            // numbering runs before the check that the new code is taken.
            if (code.Length > 0 && code != point.Code)
            {
                // Starý kód, který už byl použit v číslování dokladů, se měnit nesmí.
                if (await numbers.IsCodeUsedAsync(point.Code, ct))
                    throw new DomainException("point_of_sale_code_used", point.Code);

                if (await db.PointsOfSale.AnyAsync(p => p.Code == code, ct))
                {
                    throw new DomainException("point_of_sale_code_taken", code);
                }
                point.ChangeCode(code);
            }

            await ApplyAsync(point, request, ct);
        }, cancellationToken);

    /// <summary>Odvodí místo prodeje pro nový doklad z voleb klienta a uživatele.</summary>
    public async Task<PointOfSale?> ResolveAsync(
        Guid? pointOfSaleId,
        Guid? userId,
        CancellationToken cancellationToken)
    {
        // Without an id the document gets no point of sale, and no user check is made.
        if (pointOfSaleId is not { } id)
        {
            return null;
        }
        // A missing point and an inactive point both produce point_of_sale_unknown.
        var point = await db.PointsOfSale.AsNoTracking().Include(p => p.Users).Include(p => p.Warehouses)
                        .SingleOrDefaultAsync(p => p.Id == id && p.IsActive, cancellationToken)
                    ?? throw new DomainException("point_of_sale_unknown");

        // A null userId skips the assignment check.
        if (userId is { } uid && !point.IsAssigned(uid))
        {
            throw new DomainException("point_of_sale_not_assigned", point.Code);
        }
        return point;
    }

    private async Task ApplyAsync(PointOfSale point, SavePointOfSaleRequest request, CancellationToken cancellationToken)
    {
        var warehouses = await stock.GetWarehousesAsync(cancellationToken);
        // Skladů může mít bod víc; svůj hlavní musí obsahovat.
        var wanted = request.WarehouseIds.Prepend(request.WarehouseId).Distinct().ToList();
        // Every wanted warehouse must exist in the stock query's result and be active.
        if (wanted.Any(id => !warehouses.TryGetValue(id, out var w) || !w.IsActive))
        {
            throw new DomainException("warehouse_unknown");
        }
        // Sklad patří jen jednomu prodejnímu místu.
        var busy = await db.PointsOfSale.AsNoTracking().Include(p => p.Warehouses)
            .Where(p => p.Id != point.Id && (wanted.Contains(p.WarehouseId)
                                             || p.Warehouses.Any(w => wanted.Contains(w.WarehouseId))))
            .ToListAsync(cancellationToken);
        // Other points are matched by their main warehouse or their warehouse list. The point
        // being saved is excluded, so it keeps its own warehouses. The message names the first
        // wanted warehouse that the conflicting point holds.
        if (busy.FirstOrDefault() is { } taken)
        {
            throw new DomainException("warehouse_of_other_point",
                warehouses[wanted.First(taken.HasWarehouse)].Name, taken.Name);
        }
        // All unknown user ids are reported together, joined with ", ".
        var knownUsers = await users.GetUsersAsync(cancellationToken);
        var known = knownUsers.Select(u => u.Id).ToHashSet();
        if (request.UserIds.Any(u => !known.Contains(u)))
        {
            throw new NotFoundException("User", string.Join(", ", request.UserIds.Where(u => !known.Contains(u))));
        }

        // The entity changes only after all checks pass, so a rejected request leaves the point
        // untouched.
        point.Update(request.Name, request.WarehouseId, request.IsActive, request.Order);
        point.SetWarehouses(request.WarehouseId, wanted);
        point.SetAddress(request.UseCompanyAddress, request.Street, request.PostalCode, request.City, request.Country);
        point.SetUsers(request.UserIds);
        point.SetIssuesReceipts(request.IssuesReceipts);
    }
}
