// Stand-in for the KSeF client library (KSeF.Client, not served): the online-session request
// builders PrileNix.Ksef.Server calls.
using KSeF.Client.Core.Models.Sessions;

namespace KSeF.Client.Api.Builders.Online;

public sealed class OpenOnlineSessionRequestBuilder
{
    private readonly OpenOnlineSessionRequest request = new();

    private OpenOnlineSessionRequestBuilder() { }

    public static OpenOnlineSessionRequestBuilder Create() => new();

    public OpenOnlineSessionRequestBuilder WithFormCode(string systemCode, string schemaVersion, string value)
    {
        request.FormCode = new FormCode { SystemCode = systemCode, SchemaVersion = schemaVersion, Value = value };
        return this;
    }

    public OpenOnlineSessionRequestBuilder WithEncryption(string encryptedSymmetricKey, string initializationVector)
    {
        request.Encryption = new EncryptionInfo { EncryptedSymmetricKey = encryptedSymmetricKey, InitializationVector = initializationVector };
        return this;
    }

    public OpenOnlineSessionRequest Build() => request;
}

public sealed class SendInvoiceOnlineSessionRequestBuilder
{
    private readonly SendInvoiceRequest request = new();

    private SendInvoiceOnlineSessionRequestBuilder() { }

    public static SendInvoiceOnlineSessionRequestBuilder Create() => new();

    public SendInvoiceOnlineSessionRequestBuilder WithInvoiceHash(string hash, long size)
    {
        request.InvoiceHash = hash;
        request.InvoiceSize = size;
        return this;
    }

    public SendInvoiceOnlineSessionRequestBuilder WithEncryptedDocumentHash(string hash, long size)
    {
        request.EncryptedInvoiceHash = hash;
        request.EncryptedInvoiceSize = size;
        return this;
    }

    public SendInvoiceOnlineSessionRequestBuilder WithEncryptedDocumentContent(string base64)
    {
        request.EncryptedInvoiceContent = base64;
        return this;
    }

    public SendInvoiceOnlineSessionRequestBuilder WithOfflineMode(bool offline)
    {
        request.OfflineMode = offline;
        return this;
    }

    public SendInvoiceRequest Build() => request;
}
