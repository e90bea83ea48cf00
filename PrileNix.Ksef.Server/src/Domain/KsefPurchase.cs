using PrileNix.Domain;
using PrileNix.Ksef.Contracts;

namespace PrileNix.Ksef.Server.Domain;

/// <summary>Zakup z KSeF — aggregate. Odebrany z KSeF leży jako <see cref="KsefPurchaseStatus.New"/>; operator
/// przyjmuje albo odrzuca, a decyzja zapisuje się <b>w wierszu aggregate</b>.</summary>
public sealed class KsefPurchase : AggregateRoot
{
    /// <summary>
    /// Cap for Message written by NotByRule; longer text is cut, not rejected.
    /// </summary>
    public const int MaxMessage = 500;

    private KsefPurchase() { }

    public KsefPurchase(string ksefNumber, string invoiceNumber, string sellerNip, string sellerName,
        DateOnly issueDate, decimal net, decimal vat, decimal gross, string currency, DateTimeOffset now)
    {
        // Only the KSeF number is checked; the other fields are stored as passed.
        KsefNumber = Guard.NotEmpty(ksefNumber, nameof(KsefNumber));
        InvoiceNumber = invoiceNumber;
        SellerNip = sellerNip;
        SellerName = sellerName;
        IssueDate = issueDate;
        Net = net;
        Vat = vat;
        Gross = gross;
        Currency = currency;
        Status = KsefPurchaseStatus.New;
        ImportedAt = now;
    }

    public string KsefNumber { get; private set; } = "";

    public string InvoiceNumber { get; private set; } = "";

    public string SellerNip { get; private set; } = "";

    public string SellerName { get; private set; } = "";

    public DateOnly IssueDate { get; private set; }

    public decimal Net { get; private set; }

    public decimal Vat { get; private set; }

    public decimal Gross { get; private set; }

    public string Currency { get; private set; } = "PLN";

    /// <summary>FA(3) XML faktury pobrany z KSeF.</summary>
    public string? Xml { get; private set; }

    public KsefPurchaseStatus Status { get; private set; }

    public Guid? CostDocumentId { get; private set; }

    public string? CostDocumentNumber { get; private set; }

    public string? RejectReason { get; private set; }

    public string? Message { get; private set; }

    /// <summary>Wpis utworzony przez regułę automatyczną — operatora nie ma jako sprawcy.</summary>
    public bool ByRule { get; private set; }

    public string? DecidedBy { get; private set; }

    public DateTimeOffset ImportedAt { get; private set; }

    public DateTimeOffset? DecidedAt { get; private set; }

    /// <summary>Wersja wiersza.</summary>
    public uint Version { get; private set; }

    /// <summary>Zapisuje pobrany XML faktury.</summary>
    public void Downloaded(string xml) => Xml = xml;

    /// <summary>Dla nowego zakupu zapisuje komunikat „do sprawdzenia" (kod z argumentami, przycięty do <see cref="MaxMessage"/>).</summary>
    public void NotByRule(string code, IEnumerable<string> arguments)
    {
        // After a decision the message is left as it is; the call is silently ignored, not an
        // error.
        if (Status == KsefPurchaseStatus.New)
        {
            var joined = string.Join('|', arguments);
            // Example: code "x" with arguments ["a","b"] gives "x:a|b"; with no arguments it gives
            // just "x".
            var message = joined.Length == 0 ? code : code + ":" + joined;
            Message = message.Length <= MaxMessage ? message : message[..MaxMessage];
        }
    }

    /// <summary>Przyjęcie: wpis kosztowy gotowy. <paramref name="byRule"/> — utworzony przez regułę, bez sprawcy.</summary>
    public void Registered(Guid costDocumentId, string? costDocumentNumber, string by, DateTimeOffset now, bool byRule = false)
    {
        // Throws unless New, so a purchase is registered or rejected at most once until it is
        // restored.
        RequireNew();
        Message = null; // ewentualne wcześniejsze „do sprawdzenia" nie dotyczy już przyjętego wpisu.
        // ByRule is only ever set here, so a rejected row keeps its default.
        ByRule = byRule;
        Status = KsefPurchaseStatus.Registered;
        CostDocumentId = costDocumentId;
        CostDocumentNumber = costDocumentNumber;
        DecidedBy = by;
        DecidedAt = now;
    }

    /// <summary>Odrzucenie z jawnym powodem zapisanym w wierszu, nie w dokumencie kosztowym.</summary>
    public void Reject(string reason, string by, DateTimeOffset now)
    {
        RequireNew();
        Message = null; // ewentualne wcześniejsze „do sprawdzenia" nie jest już aktualne.
        Status = KsefPurchaseStatus.Rejected;
        // The reason is checked for emptiness before trimming, and the trimmed text is stored.
        RejectReason = Guard.NotEmpty(reason, nameof(RejectReason)).Trim();
        DecidedBy = by;
        DecidedAt = now;
    }

    /// <summary>Przywraca odrzucony zakup do nowego; przyjętego nie cofa.</summary>
    public void Restore()
    {
        // Only Rejected goes back to New; Registered stays because a cost document already exists.
        if (Status != KsefPurchaseStatus.Rejected)
            throw new DomainException("ksef_purchase_decided", Status.ToString());

        // Clears the decision fields so the row looks freshly imported and can be decided again.
        Status = KsefPurchaseStatus.New;
        RejectReason = null;
        DecidedAt = null;
        DecidedBy = null;
    }

    private void RequireNew()
    {
        if (Status != KsefPurchaseStatus.New)
            throw new DomainException("ksef_purchase_decided", Status.ToString());
    }
}
