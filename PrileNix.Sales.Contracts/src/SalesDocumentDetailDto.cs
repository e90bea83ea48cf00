namespace PrileNix.Sales.Contracts;

/// <summary>Pełny szczegół dokumentu sprzedażowego — karta dokumentu z listy linii.</summary>
public sealed record SalesDocumentDetailDto(Guid Id, string Number, SalesDocumentType Type, DateTimeOffset IssuedAt, Guid? CustomerId,
    string CustomerName, string? CustomerTaxId, string? PaymentMethod, DateOnly? DueDate, string? PointOfSaleCode,
    string? OrderNumber, string? GoodsIssueNumber, string? SourceNumber, decimal NetTotal, decimal VatTotal, decimal GrossTotal,
    IReadOnlyList<SalesDocumentLineDto> Lines)
{
    /// <summary>Anulowanie dokumentu; null gdy aktywny. Dokument anulowany jest w całości tylko-do-odczytu.</summary>
    public SalesDocumentCancelDto? Cancelled { get; init; }

    /// <summary>Id zamówienia, z którego dokument pochodzi.</summary>
    public Guid? OrderId { get; init; }

    /// <summary>Id punktu sprzedaży, do którego przypisany jest dokument.</summary>
    public Guid? PointOfSaleId { get; init; }

    /// <summary>Numer zamówienia nadany przez odbiorcę.</summary>
    public string? CustomerOrderNumber { get; init; }

    /// <summary>Adres odbiorcy (kopia na dokumencie).</summary>
    public string? CustomerAddress { get; init; }

    /// <summary>Rodzaj ceny towaru.</summary>
    public PriceBasis PriceBasis { get; init; }

    /// <summary>
    /// Defaults to 0 when it is not set, including when System.Text.Json reads a payload that lacks
    /// it, so a missing value cannot be told apart from an explicit zero.
    /// </summary>
    public decimal DiscountPercent { get; init; }

    /// <summary>Wartość do zapłaty (przedpłata odjęta).</summary>
    public decimal ToPay { get; init; }

    /// <summary>Rozliczenie przedpłaty — dla FV_ZF.</summary>
    public SalesDocumentAdvanceDto? Advance { get; init; }

    /// <summary>Korekta zaszyta w dokumencie ORIGINAL.</summary>
    public CorrectionDto? Correction { get; init; }

    /// <summary>Relacje dokumentu (korekty etc.).</summary>
    public IReadOnlyList<SalesDocumentLinkDto> Corrections { get; init; } = Array.Empty<SalesDocumentLinkDto>();

    /// <summary>Podstawa zwolnienia z ewidencji transakcji.</summary>
    public string? ExemptionBasis { get; init; }

    /// <summary>Dokument poza KSeF (decyzja użytkownika).</summary>
    public bool OutsideKsef { get; init; }

    /// <summary>Wszystkie flagi dokumentu (trwałe atrybuty bitowe).</summary>
    public IReadOnlyList<string> Flags { get; init; } = Array.Empty<string>();

    /// <summary>Wybór MPP przez użytkownika (fakt — aktywuje flagę IS_SPLIT_PAYMENT).</summary>
    public bool SplitPayment { get; init; }

    /// <summary>MPP wymagany (przekroczenie progu + towary splity + sprzedaż krajowa trzech typów + nie finalny paragon + druk włączony).</summary>
    public bool SplitPaymentRequired { get; init; }

    /// <summary>Stan wyboru MPP (faktyczna flaga — jawnie, nie wywód z faktu).</summary>
    public bool SplitPaymentChosen { get; init; }

    /// <summary>Wystawiony do paragonu (flaga IS_ISSUED_ON_RECEIPT — wyklucza wyłączenie z KSeF).</summary>
    public bool ToReceipt { get; init; }

    /// <summary>Numer paragonu sprzedaży detalicznej (powiązanie).</summary>
    public string? FiscalNumber { get; init; }

    /// <summary>Numer kasy fiskalnej (powiązanie).</summary>
    public string? FiscalPrinterNumber { get; init; }

    /// <summary>Numer paragonu korygowanego.</summary>
    public string? CorrectedFiscalNumber { get; init; }

    /// <summary>Numer zwrotu magazynowego — z entrustedDocumentNumberStockReturn.</summary>
    public string? StockReturnNumber { get; init; }

    /// <summary>Z archiwum (ARCHIWALNY) — pole sourceArchive.</summary>
    public string? ArchiveSource { get; init; }

    /// <summary>Z importu danych (IMPORTOWANY) — pole sourceSystem.</summary>
    public string? ImportSource { get; init; }

    /// <summary>Numer KSeF.</summary>
    public string? KsefNumber { get; init; }

    /// <summary>Data wystawienia w KSeF.</summary>
    public DateOnly? KsefDate { get; init; }

    /// <summary>Nabywca — nazwa dołączona do dokumentu (kopia cech).</summary>
    public string? RecipientName { get; init; }

    /// <summary>Nabywca — NIP.</summary>
    public string? RecipientTaxId { get; init; }

    /// <summary>Nabywca — adres.</summary>
    public string? RecipientAddress { get; init; }

    /// <summary>Wydania magazynowe powiązane z dokumentem.</summary>
    public IReadOnlyList<SalesShipmentDto> GoodsIssues { get; init; } = Array.Empty<SalesShipmentDto>();

    /// <summary>Wystawił (nazwa profilu uwierzytelnionego).</summary>
    public string? IssuedBy { get; init; }

    /// <summary>Uwagi handlowe dokumentu.</summary>
    public string? Notes { get; init; }

    /// <summary>Data sprzedaży (SoldOn) — przepływ A.</summary>
    public DateOnly? SoldOn { get; init; }

    /// <summary>Okres sprzedaży — początek/koniec (UdokumentowanieOkresuSprzedazy). Oba lub żaden.</summary>
    public DateOnly? PeriodFrom { get; init; }

    /// <summary>Okres sprzedaży — koniec.</summary>
    public DateOnly? PeriodTo { get; init; }

    /// <summary>Waluta dokumentu — kurs i data dla przeliczenia.</summary>
    public DocumentCurrencyDto Currency { get; init; }
}
