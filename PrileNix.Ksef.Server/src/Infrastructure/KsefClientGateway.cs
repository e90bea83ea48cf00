/*
 * Talks to KSeF for the plugin: it sends outgoing invoices, lists purchase and sales invoices,
 * downloads one invoice and reads the service status. Each public call first resolves the client
 * set for the configured environment. All calls except the status check then authenticate anew for
 * the given NIP, either by certificate or by stored KSeF token, chosen per call from the plugin
 * settings. Sending opens one online session whose encryption key serves every invoice in the
 * batch, sends and polls each invoice in turn, and closes the session in a finally block.
 * Per-invoice failures become outcomes rather than exceptions, so one bad invoice does not stop
 * the rest.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text;
using KSeF.Client.Api.Builders.Online;
using KSeF.Client.Api.Services;
using KSeF.Client.Core.Interfaces.Clients;
using KSeF.Client.Core.Interfaces.Services;
using KSeF.Client.Core.Models.Authorization;
using KSeF.Client.Core.Models.Invoices;
using KSeF.Client.Core.Models.Sessions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PrileNix.Contracts.Server;
using PrileNix.Ksef.Contracts;
using PrileNix.Ksef.Server.Application;

namespace PrileNix.Ksef.Server.Infrastructure;

/// <summary>
/// Sends invoices to KSeF. The whole protocol is in the KSeF.Client library — open a
/// session, encrypt each invoice with it, close it. Between the steps we poll the server
/// because it processes an invoice asynchronously.
/// </summary>
public sealed class KsefClientGateway : IKsefGateway
{
    // The session-invoice status codes.
    private const int Processing = 150;
    /// <summary>
    /// Any code other than these two is a final verdict, and whether it lies in 4xx decides the
    /// refusal flag of the outcome.
    /// </summary>
    private const int Success = 200;

    /// <summary>
    /// Settings, secrets and the token service are fetched from here at call time, so their values
    /// are read per operation rather than fixed at construction.
    /// </summary>
    private readonly IServiceProvider services;
    private readonly KsefEnvironment environment;
    private readonly KsefClients clients;
    private readonly ILogger<KsefClientGateway> logger;

    public KsefClientGateway(
        IServiceProvider services,
        KsefEnvironment environment,
        KsefClients clients,
        ILogger<KsefClientGateway> logger)
    {
        this.services = services;
        this.environment = environment;
        this.clients = clients;
        this.logger = logger;
    }

    /// <summary>
    /// Certificate mode needs both secrets present and non-blank, while token mode needs only a
    /// stored token; nothing is sent to KSeF here.
    /// </summary>
    public async Task<bool> IsConfiguredAsync(CancellationToken cancellationToken)
    {
        if (await ByCertificateAsync(cancellationToken))
        {
            var secrets = services.GetRequiredService<IPluginSecrets>();
            return !string.IsNullOrWhiteSpace(await secrets.GetAsync("ksef", "auth_certificate", cancellationToken))
                && !string.IsNullOrWhiteSpace(await secrets.GetAsync("ksef", "auth_key", cancellationToken));
        }

        return await services.GetRequiredService<KsefTokenService>().GetAsync(cancellationToken) is not null;
    }

    private async Task<bool> ByCertificateAsync(CancellationToken cancellationToken)
    {
        var settings = await services.GetRequiredService<IPluginSettings>().GetAsync("ksef", cancellationToken);
        // Any value other than exactly "certificate" selects the KSeF token path, and the
        // comparison is case-sensitive.
        return settings.Text("auth_method") == "certificate";
    }

    public async Task<IReadOnlyList<KsefSendOutcome>> SendAsync(
        string sellerNip, IReadOnlyList<KsefOutgoing> invoices, CancellationToken cancellationToken)
    {
        // Returning early skips authentication and session opening, so an empty batch makes no
        // network calls.
        if (invoices.Count == 0)
        {
            return [];
        }

        var set = await ClientsAsync(cancellationToken);
        var client = set.Client;
        var crypto = await set.CryptographyAsync(cancellationToken);

        // Authentication comes before opening the session because the open request needs the
        // access token.
        var token = await AccessTokenAsync(set, sellerNip, crypto, cancellationToken);
        // One key and IV serve the whole session: the encrypted symmetric key goes into the open
        // request, and the plain key encrypts each invoice in SendOneAsync, so both must come from
        // this same object.
        var encryption = crypto.GetEncryptionData();

        // The session declares form FA3 through its system code, schema version and value.
        var session = await client.OpenOnlineSessionAsync(
            OpenOnlineSessionRequestBuilder.Create()
                .WithFormCode(SystemCode.FA3.GetSystemCode(), SystemCode.FA3.GetSchemaVersion(), SystemCode.FA3.GetValue())
                .WithEncryption(
                    encryption.EncryptionInfo.EncryptedSymmetricKey,
                    encryption.EncryptionInfo.InitializationVector)
                .Build(),
            token,
            cancellationToken: cancellationToken);

        var outcomes = new List<KsefSendOutcome>();
        try
        {
            // Invoices go one at a time in list order, and each waits for its own verdict for up
            // to about a minute, so a batch of n invoices can take roughly n minutes.
            foreach (var invoice in invoices)
            {
                outcomes.Add(await SendOneAsync(client, crypto, encryption, session.ReferenceNumber, token, invoice, cancellationToken));
            }
        }
        finally
        {
            // A session that fails to close is only logged.
            try
            {
                // Closing runs even when a send throws, cancellation included; a close failure
                // other than cancellation is only logged, so the outcomes are still returned and
                // any original exception is not masked.
                await client.CloseOnlineSessionAsync(session.ReferenceNumber, token, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogWarning(ex, "KSeF session {Session} was not closed", session.ReferenceNumber);
            }
        }

        return outcomes;
    }

    private async Task<KsefSendOutcome> SendOneAsync(
        IKSeFClient client,
        ICryptographyService crypto,
        EncryptionData encryption,
        string session,
        string token,
        KsefOutgoing invoice,
        CancellationToken cancellationToken)
    {
        try
        {
            // The hashes and sizes below come from these exact UTF-8 bytes, so the XML must not be
            // re-encoded between here and the send.
            var xml = Encoding.UTF8.GetBytes(invoice.Xml);
            var encrypted = crypto.EncryptBytesWithAES256(xml, encryption.CipherKey, encryption.CipherIv);

            // The checksums are over the bytes themselves, before and after encryption.
            var plain = crypto.GetMetaData(xml);
            var wrapped = crypto.GetMetaData(encrypted);

            var sent = await client.SendOnlineSessionInvoiceAsync(
                SendInvoiceOnlineSessionRequestBuilder.Create()
                    .WithInvoiceHash(plain.HashSHA, plain.FileSize)
                    .WithEncryptedDocumentHash(wrapped.HashSHA, wrapped.FileSize)
                    .WithEncryptedDocumentContent(Convert.ToBase64String(encrypted))
                    .WithOfflineMode(invoice.Offline)
                    .Build(),
                session,
                token,
                cancellationToken);

            // We cannot hand the document over while KSeF is still processing it, so wait
            // for a verdict — for a minute at most.
            SessionInvoice? status = null;
            // The loop makes up to 60 status reads, with a one-second delay after each read that
            // still shows 150. It runs at least once, so status is set after it.
            for (var attempt = 0; attempt < 60; attempt++)
            {
                status = await client.GetSessionInvoiceAsync(session, sent.ReferenceNumber, token, cancellationToken);
                // Any code other than 150, success or error alike, ends the wait at once.
                if (status.Status.Code != Processing)
                {
                    break;
                }

                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
            }

            // Details are appended as "description: d1; d2", and with no details the description
            // stands alone.
            var description = status.Status.Description +
                (status.Status.Details is { Count: > 0 } details ? ": " + string.Join("; ", details) : "");

            // A 200 without a KSeF number falls through to the last return and is reported as a
            // non-refusal failure carrying code 200.
            if (status.Status.Code == Success && !string.IsNullOrEmpty(status.KsefNumber))
            {
                return new KsefSendOutcome(invoice.Id, true, false, status.KsefNumber, session, sent.ReferenceNumber, null, DateTimeOffset.UtcNow);
            }

            // Still processing after a minute is neither a success nor a failure — it will
            // be asked about again, not sent again.
            if (status.Status.Code == Processing)
            {
                // Unlike the success case, no timestamp is passed, and the KSeF number is null
                // while both references are kept.
                return new KsefSendOutcome(invoice.Id, false, false, null, session, sent.ReferenceNumber, $"KSeF: still processing");
            }

            // 4xx — KSeF refused the document itself. 5xx — the service failed, and the
            // same document would still be accepted once it is back.
            return new KsefSendOutcome(
                invoice.Id, false, status.Status.Code is >= 400 and < 500, null, session, sent.ReferenceNumber,
                $"{status.Status.Code} {description}");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure before or during sending ends here, encryption included. The invoice
            // reference is null because the document may never have reached KSeF, and the refusal
            // flag stays false.
            logger.LogWarning(ex, "KSeF: invoice {Invoice} not sent", invoice.Id);
            return new KsefSendOutcome(invoice.Id, false, false, null, session, null, ex.Message);
        }
    }

    /// <summary>
    /// Seller NIP and name default to empty strings and the currency to PLN when KSeF omits them,
    /// and the issue date keeps only its calendar date.
    /// </summary>
    public async Task<IReadOnlyList<KsefIncoming>> QueryPurchasesAsync(
        string buyerNip, DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken)
    {
        // Subject 2 is the buyer.
        return (await QueryAsync(buyerNip, InvoiceSubjectType.Subject2, from, to, cancellationToken))
            .Select(i => new KsefIncoming(
                i.KsefNumber,
                i.InvoiceNumber,
                i.Seller?.Nip ?? "",
                i.Seller?.Name ?? "",
                DateOnly.FromDateTime(i.IssueDate.DateTime),
                i.NetAmount,
                i.VatAmount,
                i.GrossAmount,
                i.Currency ?? "PLN"))
            .ToList();
    }

    /// <summary>
    /// Unlike purchases, the buyer identifier may stay null, and the invoice type is passed on as
    /// its enum name.
    /// </summary>
    public async Task<IReadOnlyList<KsefIncomingSale>> QuerySalesAsync(
        string sellerNip, DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken)
    {
        // Subject 1 is the seller.
        return (await QueryAsync(sellerNip, InvoiceSubjectType.Subject1, from, to, cancellationToken))
            .Select(i => new KsefIncomingSale(
                i.KsefNumber,
                i.InvoiceNumber,
                i.Buyer?.Identifier?.Value,
                i.Buyer?.Name ?? "",
                DateOnly.FromDateTime(i.IssueDate.DateTime),
                i.NetAmount,
                i.VatAmount,
                i.GrossAmount,
                i.Currency ?? "PLN",
                i.InvoiceType.ToString()))
            .ToList();
    }

    private async Task<List<InvoiceSummary>> QueryAsync(
        string nip,
        InvoiceSubjectType subject,
        DateTimeOffset from,
        DateTimeOffset to,
        CancellationToken cancellationToken)
    {
        var set = await ClientsAsync(cancellationToken);
        var client = set.Client;
        var crypto = await set.CryptographyAsync(cancellationToken);
        var token = await AccessTokenAsync(set, nip, crypto, cancellationToken);

        // Both bounds are converted to UTC before they reach the filter.
        var filters = new InvoiceQueryFilters
        {
            SubjectType = subject,
            // Issuance date rather than receipt date: it is what is on the invoice and
            // what people look for it by.
            DateRange = new DateRange { From = from.UtcDateTime, To = to.UtcDateTime, DateType = DateType.Issue },
        };

        var found = new List<InvoiceSummary>();
        var page = 0;
        // The query reads at most 100 pages of 100 summaries, so no more than 10,000 are returned;
        // it stops earlier as soon as KSeF reports no more pages.
        while (page < 100)
        {
            var response = await client.QueryInvoiceMetadataAsync(filters, token, page, 100, cancellationToken: cancellationToken);
            found.AddRange(response.Invoices);

            if (!response.HasMore)
            {
                break;
            }

            page++;
        }

        return found;
    }

    public async Task<string> DownloadAsync(string nip, string ksefNumber, CancellationToken cancellationToken)
    {
        var set = await ClientsAsync(cancellationToken);
        var client = set.Client;
        var crypto = await set.CryptographyAsync(cancellationToken);
        var token = await AccessTokenAsync(set, nip, crypto, cancellationToken);

        // The library's string result is returned unchanged, without parsing.
        return await client.GetInvoiceAsync(ksefNumber, token, cancellationToken);
    }

    /// <summary>
    /// No authentication is needed here, since only the set's lighthouse client is used.
    /// </summary>
    public async Task<KsefLighthouse> StatusAsync(CancellationToken cancellationToken)
    {
        var set = await ClientsAsync(cancellationToken);
        var response = await set.Lighthouse.GetStatusAsync(cancellationToken);

        // An unrecognised or differently cased status string maps to Unknown instead of throwing.
        var availability = response.Status switch
        {
            "AVAILABLE" => KsefAvailability.Available,
            "MAINTENANCE" => KsefAvailability.Maintenance,
            "FAILURE" => KsefAvailability.Failure,
            "TOTAL_FAILURE" => KsefAvailability.TotalFailure,
            _ => KsefAvailability.Unknown,
        };

        // A null message list yields an empty list, and a null title becomes an empty string.
        return new KsefLighthouse(availability, (response.Messages ?? [])
            .Select(m => new KsefStatusMessageDto(m.Category.ToString(), m.Title ?? string.Empty, m.Text, m.Start, m.End))
            .ToList());
    }

    /// <summary>
    /// The environment is looked up on every call, and the matching client set is taken from
    /// KsefClients.
    /// </summary>
    private async Task<KsefClientSet> ClientsAsync(CancellationToken cancellationToken)
    {
        var endpoint = await environment.GetAsync(cancellationToken);
        return clients.For(endpoint);
    }

    /// <summary>
    /// An access token for the given NIP, by certificate or by KSeF token.
    /// </summary>
    private async Task<string> AccessTokenAsync(KsefClientSet set, string nip, ICryptographyService crypto, CancellationToken cancellationToken)
    {
        // In certificate mode the NIP is the context and the certificate subject is the identity;
        // the crypto argument is not used on this path.
        if (await ByCertificateAsync(cancellationToken))
        {
            // The certificate signs the authentication request itself.
            var certificate = await services.GetRequiredService<KsefOfflineCertificate>().LoadAuthenticationAsync(cancellationToken)
                ?? throw new InvalidOperationException("KSeF certificate is not set (Plugin settings → KSeF).");

            try
            {
                var tokens = await new AuthCoordinator(set.Authorization).AuthAsync(
                    AuthenticationTokenContextIdentifierType.Nip,
                    nip,
                    AuthenticationTokenSubjectIdentifierTypeEnum.CertificateSubject,
                    xml => Task.FromResult(SignatureService.Sign(xml, certificate)),
                    cancellationToken: cancellationToken);

                return tokens.AccessToken.Token;
            }
            finally
            {
                // The certificate is loaded per call and disposed as soon as authentication ends,
                // whether it succeeded or threw.
                certificate.Dispose();
            }
        }

        // In token mode a missing token throws before any request; otherwise the stored token and
        // the crypto service go to the library for the token exchange.
        var stored = await services.GetRequiredService<KsefTokenService>().GetAsync(cancellationToken)
            ?? throw new InvalidOperationException("KSeF token is not set (Administration → Company).");

        var response = await new AuthCoordinator(set.Authorization).AuthKsefTokenAsync(
            AuthenticationTokenContextIdentifierType.Nip,
            nip,
            stored,
            crypto,
            cancellationToken: cancellationToken);

        return response.AccessToken.Token;
    }
}
