namespace PrileNix.Sales.Contracts;

/// <summary>Razčlenitev zneska na dele po posameznih stopnjah DDV.</summary>
public sealed record AdvancePart(decimal VatRate, decimal Net, decimal Vat, decimal Gross, string VatCode = "");

/// <summary>Vhod za izdajo predračuna na predplačilo enega plačila.</summary>
public sealed record AdvanceInvoiceRequest(
    Guid OrderId,
    Guid PaymentId,
    decimal Amount,
    DateOnly ReceivedOn,
    DateOnly IssueDate)
{
    /// <summary>
    /// Optional and outside the positional constructor, so callers set it with an object
    /// initializer. It is null when omitted.
    /// </summary>
    public string? Notes { get; init; }
}

/// <summary>Predogled predračuna na predplačilo — stranka, razmerje delov DDV.</summary>
public sealed record AdvancePreviewDto(
    string OrderNumber,
    string CustomerName,
    decimal OrderGross,
    decimal Amount,
    DateOnly ReceivedOn,
    IReadOnlyList<AdvancePart> Parts,
    decimal AdvancedBefore,
    IReadOnlyList<string> PreviousNumbers,
    bool CoversOrder)
{
    /// <summary>
    /// Set through an initializer like Notes. As a record member it still counts when two previews
    /// are compared for equality.
    /// </summary>
    public string? OrderNote { get; init; }
}

/// <summary>Rezultat izdaje — identifikator in številka dokumenta.</summary>
public sealed record IssuedAdvanceDocument(Guid DocumentId, string Number);
