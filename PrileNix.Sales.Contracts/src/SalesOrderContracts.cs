/*
 * Defines the inputs for creating a sales order and for shipping one. An order request names a
 * customer and a warehouse and holds a list of line requests, each with a product, quantity, net
 * price and VAT. A shipment request may list product quantities and carries a ConfirmOver switch.
 */
namespace PrileNix.Sales.Contracts;

public sealed class SalesOrderLineRequest
{
    public Guid ProductId { get; set; }
    /// <summary>
    /// Defaults to one unit when the caller sets no quantity.
    /// </summary>
    public decimal Quantity { get; set; } = 1m;
    public decimal NetPrice { get; set; }
    /// <summary>
    /// Defaults to 23 when not set. VatCode has no default, so a line that sets only the code keeps
    /// this rate.
    /// </summary>
    public decimal VatRate { get; set; } = 23m;
    /// <summary>
    /// Starts null despite its non-nullable type, because the null-forgiving initializer only
    /// silences the compiler's nullable warning.
    /// </summary>
    public string VatCode { get; set; } = null!;

    public string? Name { get; set; }
    public string? Description { get; set; }
    public decimal? ListPrice { get; set; }
    public decimal? DiscountPercent { get; set; }
    public Dictionary<string, string>? CustomFields { get; set; }

    public bool? Reserve { get; set; }
    public decimal? ReserveQuantity { get; set; }

    public string? PriceSource { get; set; }
    public string? PriceSourceText { get; set; }

    public bool NoHeaderDiscount { get; set; }
    public bool PriceBinding { get; set; }
}

public sealed class CreateSalesOrderRequest
{
    public Guid CustomerId { get; set; }
    public Guid WarehouseId { get; set; }
    public string? Note { get; set; }
    public Guid? RecipientId { get; set; }
    public Guid? PointOfSaleId { get; set; }
    public Guid? DeliveryAddressId { get; set; }
    public string? CustomerOrderNumber { get; set; }
    public string? PaymentMethod { get; set; }
    public int? PaymentTermDays { get; set; }
    public decimal? DiscountPercent { get; set; }
    public PriceBasis? PriceBasis { get; set; }
    public bool KeepDelivery { get; set; }

    public bool? ReserveStock { get; set; }

    public DateOnly? DeliveryDate { get; set; }
    public TimeOnly? DeliveryFrom { get; set; }
    public TimeOnly? DeliveryTo { get; set; }
    /// <summary>
    /// Starts empty, so lines can be added directly.
    /// </summary>
    public List<SalesOrderLineRequest> Lines { get; set; } = new();
    public string? Currency { get; set; }
}

public sealed class ShipmentLineRequest
{
    public Guid ProductId { get; set; }
    public decimal Quantity { get; set; }
}

public sealed class ShipSalesOrderRequest
{
    public List<ShipmentLineRequest>? Lines { get; set; }
    public bool ConfirmOver { get; set; }
}
