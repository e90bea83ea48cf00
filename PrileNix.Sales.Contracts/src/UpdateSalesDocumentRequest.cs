namespace PrileNix.Sales.Contracts;

public static class SalesLimits
{
    public const int MaxLineName = 200;
    public const int MaxCancelReason = 500;
    public const int MaxLineDescription = 1000;
    public const int MaxCustomerOrderNumber = 64;
    /// <summary>A save-time bound on Payment Terms days — the create/update validator binds the user's number to
    /// 0..<see cref="MaxPaymentTermDays"/>.</summary>
    public const int MaxPaymentTermDays = 365;
    /// <summary>
    /// Lets discounts go negative, down to -1000. The customer-group validator uses 0 as its floor
    /// instead.
    /// </summary>
    public const decimal MinDiscount = -1000m;
    public const decimal MaxDiscount = 100m;
}

/// <summary>
/// Edit one sales document line. <see cref="Name"/> here is the per-line name, not the document's.
/// </summary>
public sealed class UpdateSalesDocumentLineRequest
{
    public Guid ProductId { get; set; }

    public string Name { get; set; } = "";

    public string? Description { get; set; }

    /// <summary>
    /// Defaults to 1, so a line posted without a quantity counts as one unit.
    /// </summary>
    public decimal Quantity { get; set; } = 1m;

    public decimal ListPrice { get; set; }

    public decimal DiscountPercent { get; set; }

    public decimal VatRate { get; set; }

    public string? VatCode { get; set; }
}

public sealed class UpdateSalesDocumentRequest
{
    /// <summary>Omit/null = unchanged.</summary>
    public Guid? CustomerId { get; set; }

    /// <summary>Omit/null = unchanged.</summary>
    public string? PaymentMethod { get; set; }

    /// <summary>Omit/null = unchanged.</summary>
    public DateOnly? DueDate { get; set; }

    /// <summary>Omit/null = unchanged.</summary>
    public string? Notes { get; set; }

    /// <summary>Omit/null = unchanged.</summary>
    public bool? SplitPayment { get; set; }

    /// <summary>
    /// Not nullable like the fields above. An omitted list arrives empty, so null can't mean
    /// unchanged here.
    /// </summary>
    public List<UpdateSalesDocumentLineRequest> Lines { get; set; } = [];
}
