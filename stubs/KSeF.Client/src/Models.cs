// Stand-in for the KSeF client library (KSeF.Client, not served): the request and response models
// PrileNix.Ksef.Server reads, in the namespaces it imports. They travel as JSON (web defaults,
// camelCase) to and from stubs/KsefServer.
namespace KSeF.Client.Core.Models.Sessions
{
    /// <summary>The structure an online session declares (FA(3): system code, schema version, value).</summary>
    public sealed class FormCode
    {
        public string SystemCode { get; set; } = "";
        public string SchemaVersion { get; set; } = "";
        public string Value { get; set; } = "";
    }

    /// <summary>The invoice structures the client knows.</summary>
    public enum SystemCode { FA3 }

    public static class SystemCodeExtensions
    {
        public static string GetSystemCode(this SystemCode code) => code switch { _ => "FA (3)" };
        public static string GetSchemaVersion(this SystemCode code) => code switch { _ => "1-0E" };
        public static string GetValue(this SystemCode code) => code switch { _ => "FA" };
    }

    /// <summary>The session's symmetric key, RSA-encrypted for the server, and its IV (both base64).</summary>
    public sealed class EncryptionInfo
    {
        public string EncryptedSymmetricKey { get; set; } = "";
        public string InitializationVector { get; set; } = "";
    }

    /// <summary>The AES-256 key and IV an online session's invoices are encrypted with, plus the form the server gets.</summary>
    public sealed class EncryptionData
    {
        public byte[] CipherKey { get; init; } = [];
        public byte[] CipherIv { get; init; } = [];
        public EncryptionInfo EncryptionInfo { get; init; } = new();
    }

    /// <summary>SHA-256 (base64) and size in bytes of a file.</summary>
    public sealed class FileMetadata
    {
        public string HashSHA { get; init; } = "";
        public long FileSize { get; init; }
    }

    public sealed class OpenOnlineSessionRequest
    {
        public FormCode FormCode { get; set; } = new();
        public EncryptionInfo Encryption { get; set; } = new();
    }

    public sealed class OpenOnlineSessionResponse
    {
        public string ReferenceNumber { get; set; } = "";
        public DateTimeOffset? ValidUntil { get; set; }
    }

    public sealed class SendInvoiceRequest
    {
        public string InvoiceHash { get; set; } = "";
        public long InvoiceSize { get; set; }
        public string EncryptedInvoiceHash { get; set; } = "";
        public long EncryptedInvoiceSize { get; set; }
        public string EncryptedInvoiceContent { get; set; } = "";
        public bool OfflineMode { get; set; }
    }

    public sealed class SendInvoiceResponse
    {
        public string ReferenceNumber { get; set; } = "";
    }

    /// <summary>Processing status: 150 processing, 200 accepted, 4xx rejected, 5xx service failure.</summary>
    public sealed class StatusInfo
    {
        public int Code { get; set; }
        public string Description { get; set; } = "";
        public ICollection<string>? Details { get; set; }
    }

    /// <summary>One invoice of a session as the server processed it.</summary>
    public sealed class SessionInvoice
    {
        public string ReferenceNumber { get; set; } = "";
        public string? InvoiceNumber { get; set; }
        public string? KsefNumber { get; set; }
        public DateTimeOffset? AcquisitionDate { get; set; }
        public StatusInfo Status { get; set; } = new();
    }
}

namespace KSeF.Client.Core.Models.Invoices
{
    /// <summary>Subject1: the invoices a context issued (seller); Subject2: those it received (buyer).</summary>
    public enum InvoiceSubjectType { Subject1, Subject2 }

    /// <summary>Which date a query range applies to.</summary>
    public enum DateType { Issue }

    public sealed class DateRange
    {
        public DateType DateType { get; set; }
        public DateTime From { get; set; }
        public DateTime To { get; set; }
    }

    public sealed class InvoiceQueryFilters
    {
        public InvoiceSubjectType SubjectType { get; set; }
        public DateRange DateRange { get; set; } = new();
    }

    public sealed class PagedInvoiceResponse
    {
        public List<InvoiceSummary> Invoices { get; set; } = [];
        public bool HasMore { get; set; }
    }

    public sealed class InvoiceSummary
    {
        public string KsefNumber { get; set; } = "";
        public string InvoiceNumber { get; set; } = "";
        public DateTimeOffset IssueDate { get; set; }
        public InvoiceSeller? Seller { get; set; }
        public InvoiceBuyer? Buyer { get; set; }
        public decimal NetAmount { get; set; }
        public decimal VatAmount { get; set; }
        public decimal GrossAmount { get; set; }
        public string? Currency { get; set; }
        /// <summary>The FA(3) RodzajFaktury value (VAT, KOR, ZAL, ROZ, UPR, …).</summary>
        public string InvoiceType { get; set; } = "";
    }

    public sealed class InvoiceSeller
    {
        public string Nip { get; set; } = "";
        public string? Name { get; set; }
    }

    public sealed class InvoiceBuyer
    {
        public BuyerIdentifier? Identifier { get; set; }
        public string? Name { get; set; }
    }

    /// <summary>Type Nip, VatUe, Other or None; Value the number.</summary>
    public sealed class BuyerIdentifier
    {
        public string Type { get; set; } = "";
        public string? Value { get; set; }
    }
}

namespace KSeF.Client.Core.Models.Authorization
{
    public enum AuthenticationTokenContextIdentifierType { Nip }

    public enum AuthenticationTokenSubjectIdentifierTypeEnum { CertificateSubject }

    public sealed class TokenInfo
    {
        public string Token { get; set; } = "";
        public DateTimeOffset ValidUntil { get; set; }
    }

    /// <summary>What authentication ends with: the access token for the API calls.</summary>
    public sealed class AuthenticationOperationStatusResponse
    {
        public TokenInfo AccessToken { get; set; } = new();
        public TokenInfo? RefreshToken { get; set; }
    }

    public sealed class AuthenticationChallengeResponse
    {
        public string Challenge { get; set; } = "";
        public DateTimeOffset Timestamp { get; set; }
    }

    public sealed class ContextIdentifier
    {
        public string Type { get; set; } = "";
        public string Value { get; set; } = "";
    }

    public sealed class AuthKsefTokenRequest
    {
        public string Challenge { get; set; } = "";
        public ContextIdentifier ContextIdentifier { get; set; } = new();
        public string EncryptedToken { get; set; } = "";
    }

    public sealed class SignatureResponse
    {
        public string ReferenceNumber { get; set; } = "";
        public TokenInfo AuthenticationToken { get; set; } = new();
    }

    public sealed class AuthStatus
    {
        public Sessions.StatusInfo Status { get; set; } = new();
    }
}

namespace KSeF.Client.Core.Models.Lighthouse
{
    /// <summary>Availability: AVAILABLE, MAINTENANCE, FAILURE or TOTAL_FAILURE, with service messages.</summary>
    public sealed class LighthouseStatus
    {
        public string Status { get; set; } = "";
        public List<LighthouseMessage>? Messages { get; set; }
    }

    public sealed class LighthouseMessage
    {
        public string Category { get; set; } = "";
        public string? Title { get; set; }
        public string Text { get; set; } = "";
        public DateTimeOffset? Start { get; set; }
        public DateTimeOffset? End { get; set; }
    }
}

namespace KSeF.Client.Core.Models.Certificates
{
    /// <summary>A server public-key certificate (base64 DER) and what it is for
    /// (SymmetricKeyEncryption, KsefTokenEncryption).</summary>
    public sealed class PemCertificateInfo
    {
        public string Certificate { get; set; } = "";
        public List<string> Usage { get; set; } = [];
    }
}
