using PrileNix.Domain;
using PrileNix.Ksef.Contracts;
using PrileNix.Sales.Contracts;

namespace PrileNix.Ksef.Server.Domain;

/// <summary>Wysyłka jednego dokumentu sprzedaży do KSeF: kolejka, próby, odpowiedź i numer KSeF.
/// Wydruk offline zamraża XML (<see cref="Freeze"/>); wysyłany jest wtedy dokładnie ten XML.</summary>
public sealed class KsefSubmission : AggregateRoot
{
    private KsefSubmission() { }

    /// <summary>A new submission is due at once.</summary>
    public KsefSubmission(Guid documentId, string documentNumber, SalesDocumentType documentType, DateOnly issueDate, DateTimeOffset now)
    {
        DocumentId = documentId;
        DocumentNumber = documentNumber;
        DocumentType = documentType;
        IssueDate = issueDate;
        Status = KsefSubmissionStatus.Pending;
        NextAttemptAt = now;
        CreatedAt = now;
    }

    public Guid DocumentId { get; private set; }

    public string DocumentNumber { get; private set; } = "";

    public SalesDocumentType DocumentType { get; private set; }

    public DateOnly IssueDate { get; private set; }

    public KsefSubmissionStatus Status { get; private set; }

    /// <summary>When the queue sends it next; null once KSeF has answered for good.</summary>
    public DateTimeOffset? NextAttemptAt { get; private set; }

    public int Attempts { get; private set; }

    public DateTimeOffset CreatedAt { get; private set; }

    public string? Message { get; private set; }

    /// <summary>The FA XML as sent or as frozen by an offline print.</summary>
    public string? Xml { get; private set; }

    public string? XmlHash { get; private set; }

    public string? SellerNip { get; private set; }

    public string? SessionReference { get; private set; }

    public string? InvoiceReference { get; private set; }

    public string? KsefNumber { get; private set; }

    public DateTimeOffset? AcceptedAt { get; private set; }

    public string? VerificationUrl { get; private set; }

    /// <summary>The mode an offline print froze the document in; None while not frozen.</summary>
    public KsefOfflineMode OfflineMode { get; private set; } = KsefOfflineMode.None;

    /// <summary>Printed offline: the XML is fixed and goes to KSeF as it is.</summary>
    public bool IsFrozen => OfflineMode != KsefOfflineMode.None;

    /// <summary>Wersja wiersza.</summary>
    public uint Version { get; private set; }

    /// <summary>Back into the queue, due now, with the attempts counted afresh. An accepted submission stays as it is.</summary>
    public void Retry(DateTimeOffset now)
    {
        if (Status == KsefSubmissionStatus.Accepted) return;
        Status = KsefSubmissionStatus.Pending;
        NextAttemptAt = now;
        Attempts = 0;
        Message = null;
    }

    /// <summary>The XML about to be sent, its hash and the seller NIP it is sent under.</summary>
    public void Prepare(string xml, string hash, string sellerNip)
    {
        Xml = xml;
        XmlHash = hash;
        SellerNip = sellerNip;
    }

    /// <summary>One more attempt is under way; should no answer be recorded, it is due again at <paramref name="nextAttemptAt"/>.</summary>
    public void Sending(DateTimeOffset nextAttemptAt)
    {
        Attempts++;
        Status = KsefSubmissionStatus.Sending;
        NextAttemptAt = nextAttemptAt;
    }

    public void Accepted(string ksefNumber, string? sessionReference, string? invoiceReference, string verificationUrl, DateTimeOffset acceptedAt)
    {
        Status = KsefSubmissionStatus.Accepted;
        KsefNumber = ksefNumber;
        SessionReference = sessionReference;
        InvoiceReference = invoiceReference;
        VerificationUrl = verificationUrl;
        AcceptedAt = acceptedAt;
        NextAttemptAt = null;
        Message = null;
    }

    /// <summary>KSeF refused the document itself; only a manual retry sends it again.</summary>
    public void Rejected(string? message, string? sessionReference, string? invoiceReference)
    {
        Status = KsefSubmissionStatus.Rejected;
        Message = Clip(message);
        SessionReference = sessionReference;
        InvoiceReference = invoiceReference;
        NextAttemptAt = null;
    }

    /// <summary>Not sent or not answered; tried again at <paramref name="nextAttemptAt"/>, or after
    /// <see cref="KsefKeys.MaxAttempts"/> attempts left for a manual push.</summary>
    public void Failed(string? message, string? sessionReference, string? invoiceReference, DateTimeOffset nextAttemptAt)
    {
        var exhausted = Attempts >= KsefKeys.MaxAttempts;
        Status = exhausted ? KsefSubmissionStatus.TotalFailure : KsefSubmissionStatus.Failed;
        Message = Clip(message);
        SessionReference = sessionReference;
        InvoiceReference = invoiceReference;
        NextAttemptAt = exhausted ? null : nextAttemptAt;
    }

    /// <summary>An offline print fixes the XML it shows; a document already frozen keeps its first mode and XML.</summary>
    public void Freeze(KsefOfflineMode mode, string xml, string hash, string sellerNip, DateTimeOffset now)
    {
        if (IsFrozen) return;
        OfflineMode = mode;
        Prepare(xml, hash, sellerNip);
        NextAttemptAt ??= now;
    }

    /// <summary>The document changed after its offline print: the frozen XML is void. True when something was unfrozen.</summary>
    public bool Unfreeze()
    {
        if (!IsFrozen || Status == KsefSubmissionStatus.Accepted) return false;
        OfflineMode = KsefOfflineMode.None;
        Xml = null;
        XmlHash = null;
        return true;
    }

    // The column holds 1000 characters.
    private static string? Clip(string? text) => text is { Length: > 1000 } ? text[..1000] : text;
}
