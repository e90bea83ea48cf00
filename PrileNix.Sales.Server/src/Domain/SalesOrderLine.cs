/*
 * Models an order line with its shipping, shortage-closing and stock-reservation state, together
 * with order history entries, shipment records and a two-decimal money rounding helper. The
 * constructor, Change, ReplaceInvoiced and Reprice all end in Set, which prices the line through
 * PricedLine and validates the reserve cap; line values arrive separately through SetValues.
 * Shipping adds to ShippedQuantity and lowers the reservation. Done zeroes OpenQuantity and
 * ReserveTarget, and a shortage closure is dropped again by reopening, by a quantity change or by
 * unshipping.
 */
using PrileNix.Domain;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Server.Domain;

/// <summary>
/// Closing reason handed to CloseShort: Code and Name are copied into ShortageCode and
/// ShortageReason, and Note is trimmed and cut.
/// </summary>
public sealed record LineShortage(string Code, string Name, string Note);

public static class Money
{
    /// <summary>
    /// Rounds to two decimals with halves away from zero, so 2.345 gives 2.35 and -2.345 gives
    /// -2.35; decimal.Round's default banker's rounding would give 2.34.
    /// </summary>
    public static decimal Round(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);
}

public sealed class SalesOrderLine : Entity, INumberedLine
{
    public string CustomFields { get; private set; } = "{}";
    public string Name { get; private set; } = "";
    public string VatCode { get; private set; } = "";

    private SalesOrderLine() { }

    internal SalesOrderLine(OrderLineInput input, PriceBasis basis)
    {
        ProductId = input.ProductId;
        Set(input, basis);
    }

    public int No { get; internal set; }
    public Guid ProductId { get; private set; }
    public decimal Quantity { get; private set; }
    public decimal ShippedQuantity { get; private set; }
    public string? Description { get; private set; }
    public decimal ListPrice { get; private set; }
    public decimal DiscountPercent { get; private set; }
    public decimal LineDiscountPercent { get; private set; }
    public string? PriceSourceKind { get; private set; }
    public string? PriceSourceText { get; private set; }
    public bool NoHeaderDiscount { get; private set; }
    public bool PriceBinding { get; private set; }
    public decimal NetPrice { get; private set; }
    public decimal GrossPrice { get; private set; }
    public decimal VatRate { get; private set; }
    /// <summary>
    /// Remainder still to ship. Services and done lines have none, and over-shipment floors at 0:
    /// Quantity 10 with 12 shipped gives 0.
    /// </summary>
    public decimal OpenQuantity => IsService || Done ? 0 : Math.Max(0, Quantity - ShippedQuantity);
    public bool Done { get; private set; }
    public string? ShortageCode { get; private set; }
    public string? ShortageReason { get; private set; }
    public string? ShortageNote { get; private set; }
    public string? ShortageBy { get; private set; }
    public DateTimeOffset? ShortageAt { get; private set; }
    /// <summary>Fakturované množství: u zboží bez otevřeného zbytku se fakturuje tolik, kolik se poslalo.</summary>
    public decimal BilledQuantity => !IsService && OpenQuantity <= 0 ? ShippedQuantity : Quantity;
    public bool IsService { get; private set; }
    public decimal NetValue { get; private set; }
    public decimal VatValue { get; private set; }
    public decimal GrossValue { get; private set; }
    public bool Reserve { get; private set; }
    public decimal? ReserveQuantity { get; private set; }
    public decimal ReservedQuantity { get; private set; }
    /// <summary>
    /// Cap is ReserveQuantity, or the whole Quantity when it is null, limited to Quantity, minus
    /// what already shipped. Quantity 10, ReserveQuantity 6 and 2 shipped give 4. Lines that do not
    /// reserve, and done lines, give 0.
    /// </summary>
    public decimal ReserveTarget
        => Reserve && !Done ? Math.Max(0, Math.Min(ReserveQuantity ?? Quantity, Quantity) - ShippedQuantity) : 0;
    /// <summary>
    /// Reservation still lacking, floored at 0: target 4 with 3 reserved gives 1.
    /// </summary>
    public decimal MissingQuantity => Math.Max(0, ReserveTarget - ReservedQuantity);

    internal void Ship(decimal quantity, decimal tolerance)
    {
        // Shipped stock leaves the reservation, which floors at 0 when more ships than was
        // reserved.
        ShippedQuantity += quantity;
        ReservedQuantity = Math.Max(0, ReservedQuantity - quantity);
        // The line closes when the shipped total differs from Quantity yet reaches the
        // SalesShippingRules.Min threshold for the tolerance, whether short or over. An exact full
        // shipment leaves Done false, but OpenQuantity already drops to 0. Closing here also drops
        // an earlier shortage closure.
        if (ShippedQuantity != Quantity
            && ShippedQuantity >= SalesShippingRules.Min(Quantity, tolerance))
        {
            Done = true;
            ClearShortage();
        }
    }

    internal void CloseShort(LineShortage shortage, string userName, DateTimeOffset now)
    {
        Done = true;
        // A short-closed line gives up its reservation at once. The note is trimmed and cut to 200
        // characters, the width of the ShortageNote column.
        ReservedQuantity = 0;
        ShortageCode = shortage.Code;
        ShortageReason = shortage.Name;
        ShortageNote = string.IsNullOrWhiteSpace(shortage.Note)
            ? null
            : shortage.Note.Trim()[..Math.Min(shortage.Note.Trim().Length, 200)];
        ShortageBy = userName;
        ShortageAt = now;
    }

    /// <summary>Za to, že se objednávka otevírá, řádek se musí dosílat – důvod uzavření odpadá.</summary>
    internal void ReopenShortage()
    {
        // Only lines closed through CloseShort reopen; a line done by shipping within tolerance
        // keeps Done.
        if (ShortageCode is null) return;
        Done = false;
        ClearShortage();
    }

    private void ClearShortage()
    {
        ShortageCode = ShortageReason = ShortageNote = ShortageBy = null;
        ShortageAt = null;
    }

    /// <summary>
    /// Resets shipping completely: ShippedQuantity goes back to 0, the line is open again and any
    /// shortage is cleared. ReservedQuantity is left as it is.
    /// </summary>
    internal void Unship() { ShippedQuantity = 0; Done = false; ClearShortage(); }
    /// <summary>
    /// Negative amounts are ignored, so this call can never lower the reservation.
    /// </summary>
    internal void AddReserved(decimal quantity) => ReservedQuantity += Math.Max(0, quantity);
    internal void ClearReserved() => ReservedQuantity = 0;
    /// <summary>
    /// Expired quantity is taken off the reservation, which floors at 0.
    /// </summary>
    internal void Expired(decimal quantity) => ReservedQuantity = Math.Max(0, ReservedQuantity - quantity);
    internal void StopReserving() { Reserve = false; ReservedQuantity = 0; }

    internal void Change(OrderLineInput input, PriceBasis basis)
    {
        // A new Quantity below what already shipped is refused with order_line_below_shipped,
        // which carries the shipped amount. An unchanged Quantity passes, so an over-shipped line
        // can still be edited in its other fields.
        if (input.Quantity < ShippedQuantity && input.Quantity != Quantity)
            throw new DomainException("order_line_below_shipped", ShippedQuantity);
        // Uzavření řádku se na změněném množství neuznává.
        if (input.Quantity != Quantity) { Done = false; ClearShortage(); }
        Set(input, basis);
    }

    internal void ReplaceInvoiced(OrderLineInput input, PriceBasis basis)
    {
        // The old Quantity is kept only for goods that are still partly open. Services and fully
        // shipped lines take the invoice quantity.
        var previousQuantity = IsService || Quantity == ShippedQuantity ? null : (decimal?)Quantity;
        // Reservation is switched off, and the line's own IsService and CustomFields override
        // whatever the input carries.
        Set(input with { Reserve = false, ReserveQuantity = null, IsService = IsService, CustomFields = CustomFields }, basis);
        ShippedQuantity = IsService ? 0 : Quantity;
        // Quantity 10 with 8 shipped, replaced by an invoice for 8, leaves ShippedQuantity 8,
        // restores Quantity to 10 and sets Done. OpenQuantity is then 0 and BilledQuantity is 8.
        if (previousQuantity is { } previous) { Quantity = previous; Done = true; }
        ReservedQuantity = 0;
    }

    /// <summary>
    /// Rebuilds the input from the current state and reruns Set under a new PriceBasis. A stored
    /// blank Name goes back in as "", so Set stores "" again while PricedLine receives "?".
    /// </summary>
    internal void Reprice(PriceBasis basis)
        => Set(new(ProductId, Quantity, ListPrice, VatRate, CustomFields,
            Name, Description, DiscountPercent, Reserve, ReserveQuantity, VatCode, IsService)
        { LineDiscountPercent = LineDiscountPercent, PriceSourceKind = PriceSourceKind,
          PriceSourceText = PriceSourceText, NoHeaderDiscount = NoHeaderDiscount,
          PriceBinding = PriceBinding }, basis);

    internal void SetValues(CalculatedLine values)
    {
        NetValue = values.NetValue;
        VatValue = values.VatValue;
        GrossValue = values.GrossValue;
    }

    private void Set(OrderLineInput input, PriceBasis basis)
    {
        // Quantity, VatRate and ListPrice pass through Guard before PricedLine computes the
        // prices. The "?" fallback only feeds the pricing; Name itself keeps "" for a blank input.
        Guard.Positive(input.Quantity, nameof(input.Quantity));
        Guard.NotNegative(input.VatRate, nameof(input.VatRate));
        var line = PricedLine.Of(input.ProductId, string.IsNullOrWhiteSpace(input.Name) ? "?" : input.Name,
            input.Description, input.Quantity, Guard.NotNegative(input.ListPrice, nameof(input.ListPrice)),
            input.DiscountPercent, input.VatRate, basis, input.VatCode);

        Quantity = input.Quantity;
        Name = string.IsNullOrWhiteSpace(input.Name) ? "" : line.Name;
        Description = line.Description;
        ListPrice = line.ListPrice;
        DiscountPercent = line.DiscountPercent;
        LineDiscountPercent = input.LineDiscountPercent;
        // Widths 32 and 200 match the PriceSourceKind and PriceSourceText columns of order_lines.
        PriceSourceKind = PricedLine.Clip(input.PriceSourceKind, 32);
        PriceSourceText = PricedLine.Clip(input.PriceSourceText, 200);
        NoHeaderDiscount = input.NoHeaderDiscount;
        PriceBinding = input.PriceBinding;
        NetPrice = line.NetPrice;
        GrossPrice = line.GrossPrice;
        VatRate = line.VatRate;
        VatCode = line.VatCode;
        CustomFields = string.IsNullOrWhiteSpace(input.CustomFields) ? "{}" : input.CustomFields;
        // ReserveQuantity must lie within 0..Quantity. The order_reserve_quantity error carries
        // Quantity as its limit.
        if (input.ReserveQuantity is { } n && (n < 0 || n > input.Quantity))
            throw new DomainException("order_reserve_quantity", input.Quantity);
        IsService = input.IsService;
        Reserve = input.Reserve && !IsService;
        // A cap equal to Quantity is stored as null, meaning the whole quantity: Quantity 10 with
        // a cap of 10 stores null, and with a cap of 4 stores 4. Services never reserve.
        ReserveQuantity = Reserve && input.ReserveQuantity is { } q && q < input.Quantity ? q : null;
    }
}

public sealed class SalesOrderHistory : Entity
{
    private SalesOrderHistory() { }
    internal SalesOrderHistory(Guid orderId, OrderHistoryAction action, string userName, string? note, DateTimeOffset at)
    {
        OrderId = orderId;
        Action = action;
        UserName = userName;
        // Blank notes become null. Others are trimmed and cut to 500 characters, the width of
        // order_history.Note.
        Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim()[..Math.Min(500, note.Trim().Length)];
        At = at;
    }
    public Guid OrderId { get; private set; }
    public OrderHistoryAction Action { get; private set; }
    public string UserName { get; private set; }
    public string? Note { get; private set; }
    public DateTimeOffset At { get; private set; }
}

/// <summary>Evidence toho, které vydání na objednávku vzniklo.</summary>
public sealed class SalesShipment : Entity
{
    /// <summary>
    /// Ties a shipment to a stock movement by id and number. Rows sit in order_shipments under
    /// their order and are deleted with it.
    /// </summary>
    public string MovementNumber { get; private set; } = "";

    private SalesShipment() { }
    internal SalesShipment(Guid movementId, string movementNumber, DateTimeOffset shippedAt)
    {
        MovementId = movementId;
        MovementNumber = movementNumber;
        ShippedAt = shippedAt;
    }

    public Guid MovementId { get; private set; }
    public DateTimeOffset ShippedAt { get; private set; }
}
