namespace PrileNix.Sales.Contracts;

/// <summary>
/// Korekta faktury/paragonu: powód, pozycje przed/po oraz powiązane dokumenty.
/// </summary>
public sealed record CorrectionDto(
    CorrectionReason Reason,
    string ReasonText,
    Guid OriginalDocumentId,
    string OriginalNumber,
    DateTimeOffset OriginalIssuedAt,
    Guid CorrectedDocumentId,
    string CorrectedNumber,
    DateTimeOffset CorrectedIssuedAt,
    IReadOnlyList<CorrectionLineState> Before,
    IReadOnlyList<CorrectionLineState> After)
{
    /// <summary>Czy korektę ujmuje się w okresie dokumentu pierwotnego.</summary>
    public bool InOriginalPeriod
        => CorrectionRules.InOriginalPeriod(Reason);

    /// <summary>
    /// Set through an object initializer, not the positional constructor; as a record member it
    /// still counts in equality and is copied by with-expressions.
    /// </summary>
    public string? PersonName { get; init; }

    /// <summary>Numer KSeF dokumentu korygowanego.</summary>
    public string? CorrectedKsefNumber { get; init; }

    /// <summary>Korekta wystawiona poza systemem.</summary>
    public bool CorrectedOutside { get; init; }
}

/// <summary>Powiązany dokument sprzedaży (oryginał lub skorygowany).</summary>
public sealed record SalesDocumentLinkDto(
    Guid Id,
    string Number,
    SalesDocumentType Type,
    DateTimeOffset IssuedAt,
    decimal GrossTotal);

/// <summary>
/// Dane faktury/paragonu potrzebne przy wystawianiu korekty: podstawa cen,
/// stan pozycji i magazyn.
/// </summary>
public sealed record CorrectionBaseDto(
    Guid DocumentId,
    string Number,
    SalesDocumentType Type,
    Guid OriginalDocumentId,
    string OriginalNumber,
    PriceBasis PriceBasis,
    IReadOnlyList<CorrectionLineState> Lines,
    Guid? WarehouseId,
    bool HadGoodsIssue)
{
    /// <summary>
    /// Init-only, so it stays null unless the creator sets it; it still takes part in record
    /// equality like the positional members.
    /// </summary>
    public DocumentCurrencyDto? Currency { get; init; }
}

// ----- Wejścia -----

public sealed class CorrectionRequest
{
    public DateOnly? IssueDate { get; set; }
    public CorrectionReason Reason { get; set; }
    public string ReasonText { get; set; }
    public Guid? ReturnWarehouseId { get; set; }
    public string? RefundMethod { get; set; }
    public string? PersonName { get; set; }
    public Guid? PointOfSaleId { get; set; }
    public string? Notes { get; set; }
    /// <summary>Faktura walutowa: przy korekcie użyć nowego kursu.</summary>
    public bool NewExchangeRate { get; set; }

    /// <summary>Pozycje korekty.</summary>
    public List<CorrectionLineRequest> Lines { get; set; } = [];
}

/// <summary>
/// One entry per corrected line. CorrectionRequest.Lines starts as an empty list, so a request
/// built without lines holds no entries rather than null.
/// </summary>
public sealed class CorrectionLineRequest
{
    public int LineNo { get; set; }
    /// <summary>Korygowana ilość (zwrot = ujemna ilość).</summary>
    public decimal Quantity { get; set; }
    public decimal Price { get; set; }
    public decimal VatRate { get; set; }
    public string VatCode { get; set; }
}
