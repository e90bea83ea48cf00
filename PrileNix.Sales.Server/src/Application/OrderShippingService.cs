/*
 * Reports and changes the shipping state of sales orders, and maintains the dictionary of shortage
 * reasons used when an order is closed short. The read path loads order lines, catalog product
 * snapshots and unit definitions. It merges per-product tolerance percentages with a general
 * setting, then derives per-line shipping limits. ShipAsync and CloseShortAsync validate and
 * reshape the request inside unitOfWork.ExecuteAsync, then hand the state change to
 * SalesOrderService. SaveReasonAsync and DeleteReasonAsync only change entities tracked by the
 * context and call no save themselves.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using FluentValidation;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Domain;
using PrileNix.Sales.Server.Infrastructure;
using PrileNix.Catalog.Contracts;
using PrileNix.Contracts.Server;
using PrileNix.Contracts.Dictionaries;
using PrileNix.Domain;
using PrileNix.Sales.Server;

namespace PrileNix.Sales.Server.Application;

/// <summary>Отгрузка по заказу.</summary>
public sealed class OrderShippingService(
    SalesDbContext db, SalesOrderService orders, IProductCatalog products,
    IShipmentTolerances tolerances, IReferenceData dictionaries, IPluginSettings settings,
    IUnitOfWork unitOfWork) : ISalesOrderShipping
{
    /// <summary>Состояние отгрузки по строкам.</summary>
    public async Task<OrderShipmentDto> GetAsync(Guid orderId, CancellationToken cancellationToken = default)
    {
        // Read without tracking, since the order is only projected into a DTO; a missing order
        // raises NotFoundException.
        var order = await db.Orders.AsNoTracking()
            .Include(o => o.Lines)
            .SingleOrDefaultAsync(o => o.Id == orderId, cancellationToken)
            ?? throw new NotFoundException(nameof(SalesOrder), orderId);
        // The result is keyed by product id, and products unknown to the catalog are simply
        // absent; their lines fall back to "?" for code and name and an empty unit code.
        var known = await products.GetAsync(order.Lines.Select(l => l.ProductId), cancellationToken);
        var units = (await dictionaries.GetUnitsAsync(cancellationToken)).ToDictionary(u => u.Code, StringComparer.Ordinal);
        var percent = await PercentAsync(known, cancellationToken);
        // Service lines are skipped. The upper limit is the tolerance maximum floored to the
        // unit's precision minus what is already shipped, never below zero. The lower limit drops
        // to zero once nothing is open.
        var lines = order.Lines.Where(l => !l.IsService).Select(l =>
        {
            known.TryGetValue(l.ProductId, out var p);
            // A product with no tolerance entry gets 0 percent.
            var tol = percent.GetValueOrDefault(l.ProductId);
            var u = p is null ? null : units.GetValueOrDefault(p.UnitCode);
            // With an unknown product or unit the precision is 0, so the upper limit is floored to
            // whole units.
            var precision = u?.Precision ?? 0;
            return new OrderShipmentLineDto(l.ProductId, p?.Code ?? "?", !string.IsNullOrEmpty(l.Name) ? l.Name : p?.Name ?? "?", p?.UnitCode ?? "", precision,
                l.Quantity, l.ShippedQuantity, l.OpenQuantity, l.ReservedQuantity, tol,
                Math.Max(0, Floor(SalesShippingRules.Max(l.Quantity, tol), precision) - l.ShippedQuantity),
                l.OpenQuantity == 0 ? 0 : Math.Max(0, SalesShippingRules.Min(l.Quantity, tol) - l.ShippedQuantity))
            { UnitName = u is not null ? ReferenceDataExtensions.Name(u.Names, u.Code) : p?.UnitCode ?? "" };
        }).ToList();
        var mode = await OverModeAsync(cancellationToken);
        return new OrderShipmentDto(order.Id, order.Number, order.Status, mode, lines);
    }

    /// <summary>Отгружает строки заказа с учётом допуска; сверх допуска только с подтверждением.</summary>
    public Task<OrderShipmentResult> ShipAsync(Guid orderId, ShipSalesOrderRequest request,
        bool allowOver, CancellationToken cancellationToken = default) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            // нулевое количество это "к отгрузке не указано": такая строка не образует
            // пустую отгрузку, проверка идёт по строкам с положительным количеством
            var lines = request.Lines?.Where(l => l.Quantity != 0)
                .Select(l => new OrderQuantity(l.ProductId, l.Quantity)).ToList();
            // Only a non-empty list whose quantities are all zero is rejected; a null Lines list
            // leaves lines null, and it is passed on as is.
            if (request.Lines is { Count: > 0 } && lines!.Count == 0) throw new DomainException("shipment_empty");
            // Collects products from the order's lines; for a nonexistent order this is just an
            // empty list rather than an error.
            var ids = await db.Orders.AsNoTracking().Where(o => o.Id == orderId)
                .SelectMany(o => o.Lines).Select(l => l.ProductId).ToListAsync(ct);
            var known = await products.GetAsync(ids, ct);
            // The precision check covers only products the catalog knows; the others pass through
            // unchecked here.
            if (lines is not null)
                await dictionaries.EnsurePrecisionAsync(
                    lines.Where(l => known.ContainsKey(l.ProductId))
                        .Select(l => (known[l.ProductId].UnitCode, l.Quantity, known[l.ProductId].Code)), ct);
            // Over-tolerance needs the request's confirmation plus either the caller's permission
            // or the Warn setting; otherwise it is off.
            var over = request.ConfirmOver && (allowOver || await OverModeAsync(ct) == ShipmentOverMode.Warn);
            // The tolerance map and the over flag travel together as the shipping options for
            // SalesOrderService.
            return await orders.ShipAsync(orderId, lines!, new(await PercentAsync(known, ct), over), ct);
        }, cancellationToken);

    /// <summary>Закрывает короткой отгрузкой: остаток не ждёт поставки.</summary>
    public Task CloseShortAsync(Guid orderId, CloseOrderShortRequest request, CancellationToken cancellationToken = default) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            // Only active reasons are loaded, so a code that exists but is switched off fails the
            // lookup like an unknown one.
            var reasons = await db.ShortageReasons.AsNoTracking().Where(r => r.IsActive)
                .ToDictionaryAsync(r => r.Code, r => r.Name, ct);
            // Codes are trimmed and upper-cased to match how SaveReasonAsync stores them. A blank
            // code means no reason, and any other unmatched code throws shortage_reason_unknown.
            LineShortage? resolve(string? code, string? note)
            {
                if (string.IsNullOrWhiteSpace(code)) return null;
                var key = code.Trim().ToUpperInvariant();
                return reasons.TryGetValue(key, out var name)
                    ? new LineShortage(key, name, note)
                    : throw new DomainException("shortage_reason_unknown", key);
            }
            // The order-level reason is the fallback for every line that carries no code of its
            // own.
            var total = resolve(request.ReasonCode, request.Note);
            // порядок строк не нужен: результат набирается по товару
            var ids = await db.Orders.AsNoTracking().Where(o => o.Id == orderId)
                .SelectMany(o => o.Lines).Select(l => l.ProductId).ToListAsync(ct);
            var shorts = new Dictionary<Guid, LineShortage>();
            foreach (var id in ids)
            {
                // If the request names a product twice, the first entry wins. For example, an
                // order-level DAMAGE reason with note "a" and a line with note "b" but no code
                // gives DAMAGE with note "b".
                var line = request.Lines.FirstOrDefault(l => l.ProductId == id);
                var shortage = resolve(line?.ReasonCode, line?.Note) ?? (total is not null
                    ? total with { Note = line?.Note ?? total.Note } : null);
                // Products left without any reason are omitted from the map.
                if (shortage is not null) shorts[id] = shortage;
            }
            await orders.CloseShortAsync(orderId, shorts, ct);
        }, cancellationToken);

    /// <summary>Активные причины короткого закрытия.</summary>
    public async Task<IReadOnlyList<ShortageReasonDto>> ReasonsAsync(CancellationToken cancellationToken = default) =>
        (await AllReasonsAsync(cancellationToken)).Where(r => r.IsActive).ToList();

    /// <summary>Все причины, включая отключённые.</summary>
    public async Task<List<ShortageReasonDto>> AllReasonsAsync(CancellationToken cancellationToken) =>
        await db.ShortageReasons.AsNoTracking().OrderBy(r => r.Order).ThenBy(r => r.Code)
            .Select(r => new ShortageReasonDto(r.Code, r.Name, r.IsActive, r.Order))
            .ToListAsync(cancellationToken);

    /// <summary>Создаёт или обновляет причину.</summary>
    public async Task SaveReasonAsync(SaveShortageReasonRequest request, CancellationToken cancellationToken)
    {
        // Normalizing here keeps stored codes in the form that CloseShortAsync looks up.
        var code = request.Code.Trim().ToUpperInvariant();
        var reason = await db.ShortageReasons.SingleOrDefaultAsync(r => r.Code == code, cancellationToken);
        if (reason is null)
        {
            reason = new ShortageReason { Code = code };
            db.ShortageReasons.Add(reason);
        }
        reason.Name = request.Name.Trim();
        reason.IsActive = request.IsActive;
        reason.Order = request.Order;
    }

    /// <summary>Удаляет причину, не использованную ни в одной строке заказа.</summary>
    public async Task DeleteReasonAsync(string code, CancellationToken cancellationToken)
    {
        // The code is matched exactly as given, with no trimming or upper-casing.
        var reason = await db.ShortageReasons.SingleOrDefaultAsync(r => r.Code == code, cancellationToken)
            ?? throw new NotFoundException(nameof(ShortageReason), code);
        // A reason referenced by any order line, in any order, cannot be removed.
        if (await db.Orders.AnyAsync(o => o.Lines.Any(l => l.ShortageCode == code), cancellationToken))
            throw new DomainException("shortage_reason_used", code);
        db.ShortageReasons.Remove(reason);
    }

    /// <summary>
    /// A missing or unparsable setting falls back to Warn.
    /// </summary>
    private async Task<ShipmentOverMode> OverModeAsync(CancellationToken ct) =>
        Enum.TryParse<ShipmentOverMode>((await settings.GetAsync("sales", ct)).Text("shipping.over"), out var m)
            ? m : ShipmentOverMode.Warn;

    /// <summary>Допуск в процентах по товарам: свой процент номенклатуры, иначе общий для дробных единиц.</summary>
    private async Task<IReadOnlyDictionary<Guid, decimal>> PercentAsync(
        IReadOnlyDictionary<Guid, ProductSnapshot> known, CancellationToken ct)
    {
        // Each product's own percent is kept. The general percent only fills gaps via TryAdd, only
        // for units with precision above zero, and is capped at 100. For example, a general value
        // of 150 gives a kilogram product without its own percent 100.
        var percent = new Dictionary<Guid, decimal>(await tolerances.GetAsync(known.Keys, ct));
        var general = (await settings.GetAsync("sales", ct)).Number("shipping.tolerance", 0m);
        if (general > 0)
        {
            var fractional = (await dictionaries.GetUnitsAsync(ct)).Where(u => u.Precision > 0)
                .Select(u => u.Code).ToHashSet(StringComparer.Ordinal);
            foreach (var p in known.Values.Where(p => fractional.Contains(p.UnitCode)))
                percent.TryAdd(p.Id, Math.Min(general, 100));
        }
        return percent;
    }

    /// <summary>
    /// Truncates toward negative infinity at the given number of decimals: precision 2 and value
    /// 10.567 give n = 100, then floor(1056.7) = 1056, so the result is 10.56.
    /// </summary>
    private static decimal Floor(decimal value, int precision)
    {
        decimal n = 1;
        for (var i = 0; i < precision; i++) n *= 10;
        return Math.Floor(value * n) / n;
    }
}
