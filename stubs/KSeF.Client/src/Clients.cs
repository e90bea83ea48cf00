// Stand-in for the KSeF client library (KSeF.Client, not served): the client interfaces
// PrileNix.Ksef.Server resolves and their HTTP (JSON) implementations against the address in
// KSeFClientOptions.BaseUrl (the Latarnia one against the address given to AddLighthouseClient).
using KSeF.Client.Core.Models.Authorization;
using KSeF.Client.Core.Models.Invoices;
using KSeF.Client.Core.Models.Lighthouse;
using KSeF.Client.Core.Models.Sessions;

namespace KSeF.Client.Core.Interfaces.Clients
{
    /// <summary>Online sessions, sending, session-invoice status, metadata queries and downloads.</summary>
    public interface IKSeFClient
    {
        Task<OpenOnlineSessionResponse> OpenOnlineSessionAsync(OpenOnlineSessionRequest request, string accessToken, CancellationToken cancellationToken = default);
        Task<SendInvoiceResponse> SendOnlineSessionInvoiceAsync(SendInvoiceRequest request, string sessionReferenceNumber, string accessToken, CancellationToken cancellationToken = default);
        Task<SessionInvoice> GetSessionInvoiceAsync(string sessionReferenceNumber, string invoiceReferenceNumber, string accessToken, CancellationToken cancellationToken = default);
        Task CloseOnlineSessionAsync(string sessionReferenceNumber, string accessToken, CancellationToken cancellationToken = default);
        Task<PagedInvoiceResponse> QueryInvoiceMetadataAsync(InvoiceQueryFilters filters, string accessToken, int? pageOffset = null, int? pageSize = null, CancellationToken cancellationToken = default);
        Task<string> GetInvoiceAsync(string ksefNumber, string accessToken, CancellationToken cancellationToken = default);
    }

    /// <summary>The authentication steps AuthCoordinator walks through.</summary>
    public interface IAuthorizationClient
    {
        Task<AuthenticationChallengeResponse> GetAuthChallengeAsync(CancellationToken cancellationToken = default);
        Task<SignatureResponse> SubmitKsefTokenAuthRequestAsync(AuthKsefTokenRequest request, CancellationToken cancellationToken = default);
        Task<SignatureResponse> SubmitXadesAuthRequestAsync(string signedXml, CancellationToken cancellationToken = default);
        Task<AuthStatus> GetAuthStatusAsync(string referenceNumber, string authenticationToken, CancellationToken cancellationToken = default);
        Task<AuthenticationOperationStatusResponse> GetAccessTokenAsync(string authenticationToken, CancellationToken cancellationToken = default);
    }

    /// <summary>KSeF availability (Latarnia).</summary>
    public interface ILighthouseClient
    {
        Task<LighthouseStatus> GetStatusAsync(CancellationToken cancellationToken = default);
    }
}

namespace KSeF.Client.Http
{
    using System.Net.Http.Headers;
    using System.Net.Http.Json;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using KSeF.Client.Core.Interfaces.Clients;
    using KSeF.Client.Core.Models.Certificates;

    /// <summary>A KSeF call answered with an error status; the message holds the status and the body.</summary>
    public sealed class KsefApiException(int statusCode, string message) : Exception(message)
    {
        public int StatusCode { get; } = statusCode;
    }

    /// <summary>JSON over one HttpClient (named "KSeF" or "KSeF.Lighthouse"), bearer token where given.</summary>
    internal sealed class RestClient(IHttpClientFactory factory, string name)
    {
        internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
        {
            Converters = { new JsonStringEnumConverter() },
        };

        public async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, string? token, CancellationToken cancellationToken) =>
            (await (await SendRawAsync(method, path, body is null ? null : JsonContent.Create(body, body.GetType(), options: Json), token, cancellationToken))
                .Content.ReadFromJsonAsync<T>(Json, cancellationToken))!;

        public async Task<HttpResponseMessage> SendRawAsync(HttpMethod method, string path, HttpContent? content, string? token, CancellationToken cancellationToken)
        {
            using var request = new HttpRequestMessage(method, path) { Content = content };
            if (token is not null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            var response = await factory.CreateClient(name).SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                var text = await response.Content.ReadAsStringAsync(cancellationToken);
                throw new KsefApiException((int)response.StatusCode, $"KSeF {(int)response.StatusCode} {response.ReasonPhrase}: {text}");
            }
            return response;
        }
    }

    internal sealed class KSeFClient(IHttpClientFactory factory) : IKSeFClient
    {
        private readonly RestClient rest = new(factory, DI.ServiceCollectionExtensions.ApiClient);

        public Task<OpenOnlineSessionResponse> OpenOnlineSessionAsync(OpenOnlineSessionRequest request, string accessToken, CancellationToken cancellationToken = default) =>
            rest.SendAsync<OpenOnlineSessionResponse>(HttpMethod.Post, "sessions/online", request, accessToken, cancellationToken);

        public Task<SendInvoiceResponse> SendOnlineSessionInvoiceAsync(SendInvoiceRequest request, string sessionReferenceNumber, string accessToken, CancellationToken cancellationToken = default) =>
            rest.SendAsync<SendInvoiceResponse>(HttpMethod.Post, $"sessions/online/{Uri.EscapeDataString(sessionReferenceNumber)}/invoices", request, accessToken, cancellationToken);

        public Task<SessionInvoice> GetSessionInvoiceAsync(string sessionReferenceNumber, string invoiceReferenceNumber, string accessToken, CancellationToken cancellationToken = default) =>
            rest.SendAsync<SessionInvoice>(HttpMethod.Get, $"sessions/{Uri.EscapeDataString(sessionReferenceNumber)}/invoices/{Uri.EscapeDataString(invoiceReferenceNumber)}", null, accessToken, cancellationToken);

        public async Task CloseOnlineSessionAsync(string sessionReferenceNumber, string accessToken, CancellationToken cancellationToken = default) =>
            (await rest.SendRawAsync(HttpMethod.Post, $"sessions/online/{Uri.EscapeDataString(sessionReferenceNumber)}/close", null, accessToken, cancellationToken)).Dispose();

        public Task<PagedInvoiceResponse> QueryInvoiceMetadataAsync(InvoiceQueryFilters filters, string accessToken, int? pageOffset = null, int? pageSize = null, CancellationToken cancellationToken = default) =>
            rest.SendAsync<PagedInvoiceResponse>(HttpMethod.Post, $"invoices/query/metadata?pageOffset={pageOffset ?? 0}&pageSize={pageSize ?? 10}", filters, accessToken, cancellationToken);

        public async Task<string> GetInvoiceAsync(string ksefNumber, string accessToken, CancellationToken cancellationToken = default)
        {
            using var response = await rest.SendRawAsync(HttpMethod.Get, $"invoices/ksef/{Uri.EscapeDataString(ksefNumber)}", null, accessToken, cancellationToken);
            return await response.Content.ReadAsStringAsync(cancellationToken);
        }
    }

    internal sealed class AuthorizationClient(IHttpClientFactory factory) : IAuthorizationClient
    {
        private readonly RestClient rest = new(factory, DI.ServiceCollectionExtensions.ApiClient);

        public Task<AuthenticationChallengeResponse> GetAuthChallengeAsync(CancellationToken cancellationToken = default) =>
            rest.SendAsync<AuthenticationChallengeResponse>(HttpMethod.Post, "auth/challenge", null, null, cancellationToken);

        public Task<SignatureResponse> SubmitKsefTokenAuthRequestAsync(AuthKsefTokenRequest request, CancellationToken cancellationToken = default) =>
            rest.SendAsync<SignatureResponse>(HttpMethod.Post, "auth/ksef-token", request, null, cancellationToken);

        public async Task<SignatureResponse> SubmitXadesAuthRequestAsync(string signedXml, CancellationToken cancellationToken = default)
        {
            using var response = await rest.SendRawAsync(HttpMethod.Post, "auth/xades-signature",
                new StringContent(signedXml, System.Text.Encoding.UTF8, "application/xml"), null, cancellationToken);
            return (await response.Content.ReadFromJsonAsync<SignatureResponse>(RestClient.Json, cancellationToken))!;
        }

        public Task<AuthStatus> GetAuthStatusAsync(string referenceNumber, string authenticationToken, CancellationToken cancellationToken = default) =>
            rest.SendAsync<AuthStatus>(HttpMethod.Get, $"auth/{Uri.EscapeDataString(referenceNumber)}", null, authenticationToken, cancellationToken);

        public Task<AuthenticationOperationStatusResponse> GetAccessTokenAsync(string authenticationToken, CancellationToken cancellationToken = default) =>
            rest.SendAsync<AuthenticationOperationStatusResponse>(HttpMethod.Post, "auth/token/redeem", null, authenticationToken, cancellationToken);
    }

    internal sealed class LighthouseClient(IHttpClientFactory factory) : ILighthouseClient
    {
        private readonly RestClient rest = new(factory, DI.ServiceCollectionExtensions.LighthouseClientName);

        public Task<LighthouseStatus> GetStatusAsync(CancellationToken cancellationToken = default) =>
            rest.SendAsync<LighthouseStatus>(HttpMethod.Get, "status", null, null, cancellationToken);
    }

    /// <summary>Reads the server's public-key certificates for the cryptography warmup.</summary>
    internal sealed class CertificateClient(IHttpClientFactory factory)
    {
        private readonly RestClient rest = new(factory, DI.ServiceCollectionExtensions.ApiClient);

        public Task<List<PemCertificateInfo>> GetPublicKeyCertificatesAsync(CancellationToken cancellationToken) =>
            rest.SendAsync<List<PemCertificateInfo>>(HttpMethod.Get, "security/public-key-certificates", null, null, cancellationToken);
    }
}
