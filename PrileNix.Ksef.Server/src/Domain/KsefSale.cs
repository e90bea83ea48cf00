/*
 * Records one sales invoice fetched from KSeF, keyed by its KSeF number, and tracks the decision
 * made on it. A row starts as New. FoundInSystem, NotSupported and Imported all require New, and
 * Skip accepts New or Unsupported. Restore returns Skipped or Unsupported rows to New, so InSystem
 * and Imported are final. Text fields pass through Clip so that they fit fixed lengths.
 */
using PrileNix.Domain;
using PrileNix.Ksef.Contracts;

namespace PrileNix.Ksef.Server.Domain;

/// <summary>Sprzedaż z KSeF — aggregate po numerze KSeF; model historii jak zakupowy: wiersz odebrany
/// z KSeF czeka jako nowy na decyzję (import, pominięcie).</summary>
public sealed class KsefSale : AggregateRoot
{
    public const int MaxMessage = 500;

    private KsefSale() { }

    public KsefSale(string ksefNumber, string invoiceNumber, string? buyerId, string buyerName,
        DateOnly issueDate, decimal net, decimal vat, decimal gross, string currency, string? kind, DateTimeOffset now)
    {
        KsefNumber = Guard.NotEmpty(ksefNumber, nameof(KsefNumber));
        // Clip turns a blank invoice number or buyer name into null, so the null-coalescing keeps
        // these two non-null as empty strings. BuyerId and Kind, by contrast, stay nullable.
        InvoiceNumber = Clip(invoiceNumber, 256) ?? "";
        BuyerId = Clip(buyerId, 64);
        BuyerName = Clip(buyerName, 300) ?? "";
        IssueDate = issueDate;
        Net = net;
        Vat = vat;
        Gross = gross;
        Currency = currency;
        Kind = Clip(kind, 24);
        Status = KsefSaleStatus.New;
        FetchedAt = now;
    }

    public string KsefNumber { get; private set; } = "";

    public string InvoiceNumber { get; private set; } = "";

    public string? BuyerId { get; private set; }

    public string BuyerName { get; private set; } = "";

    public DateOnly IssueDate { get; private set; }

    public decimal Net { get; private set; }

    public decimal Vat { get; private set; }

    public decimal Gross { get; private set; }

    public string Currency { get; private set; } = "PLN";

    public string? Kind { get; private set; }

    public KsefSaleStatus Status { get; private set; }

    public string? Message { get; private set; }

    /// <summary>FA(3) XML faktury sprzedażowej z KSeF.</summary>
    public string? Xml { get; private set; }

    /// <summary>Dokument sprzedaży powiązany z wpisem (istniejący w systemie albo utworzony importem).</summary>
    public Guid? DocumentId { get; private set; }

    public string? DocumentNumber { get; private set; }

    /// <summary>
    /// Null until Imported sets it; no other transition touches it.
    /// </summary>
    public bool? Settled { get; private set; }

    /// <summary>
    /// Holds whatever string Imported receives; until then it stays "[]".
    /// </summary>
    public string Created { get; private set; } = "[]";

    public string? DecidedBy { get; private set; }

    public DateTimeOffset FetchedAt { get; private set; }

    public DateTimeOffset? DecidedAt { get; private set; }

    /// <summary>Wersja wiersza.</summary>
    public uint Version { get; private set; }

    /// <summary>Zapisuje pobrany XML faktury.</summary>
    public void Downloaded(string xml) => Xml = xml;

    /// <summary>Faktura jest już w systemie jako dokument sprzedaży.</summary>
    public void FoundInSystem(Guid documentId, string documentNumber, DateTimeOffset now)
    {
        RequireNew();
        Status = KsefSaleStatus.InSystem;
        DocumentId = documentId;
        DocumentNumber = documentNumber;
        // Unlike Imported, this sets no DecidedBy.
        DecidedAt = now;
    }

    /// <summary>Sprzedaż spoza typów obsługiwanych — nie pomijana po cichu.</summary>
    public void NotSupported(string code, string? argument)
    {
        RequireNew();
        Status = KsefSaleStatus.Unsupported;
        // The status is changed before the message is written, so the Unsupported row carries its
        // reason in Message.
        Failed(code, argument);
    }

    /// <summary>
    /// Writes Message whatever the status. A blank argument leaves just the code; otherwise
    /// "code:argument" is trimmed as a whole and cut to 500 characters.
    /// </summary>
    public void Failed(string code, string? argument)
    {
        Message = Clip(string.IsNullOrWhiteSpace(argument) ? code : code + ":" + argument, MaxMessage);
    }

    public void Imported(Guid documentId, string documentNumber, bool settled, string created, string by, DateTimeOffset now)
    {
        RequireNew();
        Status = KsefSaleStatus.Imported;
        // Clears any earlier message written by Failed.
        Message = null;
        DocumentId = documentId;
        DocumentNumber = documentNumber;
        Settled = settled;
        Created = created;
        DecidedBy = by;
        DecidedAt = now;
    }

    /// <summary>Świadome pominięcie — wpis zostaje historycznie widoczny.
    /// Dozwolone dla nowego i nieobsługiwanego.</summary>
    public void Skip(string reason, string by, DateTimeOffset now)
    {
        if (Status != KsefSaleStatus.New && Status != KsefSaleStatus.Unsupported)
            throw new DomainException("ksef_sale_decided", Status.ToString());
        Status = KsefSaleStatus.Skipped;
        // The skip reason is kept in Message, replacing any message left by NotSupported.
        Message = Clip(Guard.NotEmpty(reason, nameof(reason)), MaxMessage);
        DecidedBy = by;
        DecidedAt = now;
    }

    /// <summary>Wraca Pominięte i Nieobsługiwane do Nowego.</summary>
    public void Restore()
    {
        if (Status != KsefSaleStatus.Skipped && Status != KsefSaleStatus.Unsupported)
            throw new DomainException("ksef_sale_decided", Status.ToString());
        Status = KsefSaleStatus.New;
        // Clears the skip reason or unsupported message together with the decision fields.
        Message = null;
        DecidedBy = null;
        DecidedAt = null;
    }

    /// <summary>Wymaga statusu nowego.</summary>
    public void RequireNew()
    {
        // Throws ksef_sale_decided, carrying the current status, for any row that is not New.
        if (Status != KsefSaleStatus.New) throw new DomainException("ksef_sale_decided", Status.ToString());
    }

    /// <summary>
    /// Null or blank input yields null. Other input is trimmed and cut to max characters; for
    /// example, "  ABC  " with max 2 gives "AB".
    /// </summary>
    private static string? Clip(string? value, int max)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var trimmed = value.Trim();
        return trimmed.Length <= max ? trimmed : trimmed[..max];
    }
}
