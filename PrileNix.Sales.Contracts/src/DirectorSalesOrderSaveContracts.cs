/*
 * Defines immutable data records for a sales order line, covering pricing, VAT, reservation and
 * shortage figures, and for a shipment movement identified by id, number and timestamp.
 */
namespace PrileNix.Sales.Contracts;

/// <summary>
/// The positional parameters must be given at construction, while the init-only properties below
/// are optional and keep their defaults unless set in an object initializer, as in new
/// SalesOrderLineDto(...) { No = 1 }.
/// </summary>
public sealed record SalesOrderLineDto(
    Guid ProductId,
    string ProductCode,
    string ProductName,
    decimal Quantity,
    decimal ShippedQuantity,
    decimal NetPrice,
    decimal VatRate,
    decimal NetValue,
    decimal GrossValue)
{
    public int No { get; init; }
    public string Name { get; init; } = "";
    public string VatCode { get; init; } = "";
    public string? Description { get; init; }
    public decimal ListPrice { get; init; }
    public decimal DiscountPercent { get; init; }
    public decimal LineDiscountPercent { get; init; }
    public string PriceSource { get; init; } = "";
    public string PriceSourceText { get; init; } = "";
    public bool NoHeaderDiscount { get; init; }
    public bool PriceBinding { get; init; }
    public decimal GrossPrice { get; init; }
    public decimal VatValue { get; init; }
    /// <summary>
    /// Each instance gets its own empty dictionary by default, so it is non-null unless a caller
    /// explicitly sets null.
    /// </summary>
    public IReadOnlyDictionary<string, string> CustomFields { get; init; } = new Dictionary<string, string>();
    public bool Reserve { get; init; }
    /// <summary>
    /// Nullable, unlike ReservedQuantity, so "not specified" can be told apart from zero.
    /// </summary>
    public decimal? ReserveQuantity { get; init; }
    public decimal ReservedQuantity { get; init; }
    public decimal MissingQuantity { get; init; }
    public bool IsService { get; init; }
    public decimal OpenQuantity { get; init; }
    /// <summary>
    /// Null when no shortage record is attached to the line.
    /// </summary>
    public OrderLineShortageDto? Shortage { get; init; }
}

public sealed record SalesShipmentDto(
    Guid MovementId,
    string MovementNumber,
    DateTimeOffset ShippedAt);
