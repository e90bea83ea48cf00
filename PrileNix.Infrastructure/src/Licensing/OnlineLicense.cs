using System.Net.Http.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using PrileNix.Contracts.Licensing;
using PrileNix.Contracts.Plugins;
using PrileNix.Domain;
using PrileNix.Infrastructure.Installation;

namespace PrileNix.Infrastructure.Licensing;

/// <summary>The connection with the publisher: the token installed with the licence and the
/// download of its updates. The token is kept protected on the database of the installation
/// itself, and a downloaded licence is installed only when it differs from the one installed.</summary>
public sealed class OnlineLicense
{
    /// <summary>The named client used for the calls to the publisher.</summary>
    public const string HttpClientName = "publisher";

    /// <summary>How an online activation is recorded in the licence history.</summary>
    public const string InstalledBy = "online";

    /// <summary>
    /// The purpose isolates the protected token; a different string cannot open tokens already
    /// stored, and RefreshAsync and SendHeartbeatAsync then report "publisher_token_unreadable".
    /// </summary>
    private const string Purpose = "PrileNix.Installation.PublisherToken";

    /// <summary>The calls of the service are made from several threads (the request pipeline and
    /// the background service): the read-modify-write of the state is exclusive on this host.</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    private LicenseService license;
    private IHttpClientFactory http;
    private IDataProtectionProvider protection;
    private TimeProvider clock;
    private ILogger<OnlineLicense> logger;
    private SystemDatabase? system;
    private IConfiguration? configuration;
    private InstallationHealth? health;

    // Without a database the state is kept in memory.
    private State _memory = new();

    /// <summary>Creates the online connection of the installation.</summary>
    public OnlineLicense(LicenseService license, IHttpClientFactory http, IDataProtectionProvider protection, TimeProvider clock,
        ILogger<OnlineLicense> logger, SystemDatabase? system = null, IConfiguration? configuration = null, InstallationHealth? health = null)
    {
        this.license = license;
        this.http = http;
        this.protection = protection;
        this.clock = clock;
        this.logger = logger;
        this.system = system;
        this.configuration = configuration;
        this.health = health;
    }

    /// <summary>The current state of the connection – what the administration page shows.</summary>
    public async Task<OnlineLicenseStatusDto> StatusAsync(CancellationToken cancellationToken = default)
    {
        var state = await ReadAsync(cancellationToken);
        // Connected only means a token is stored; a token that can no longer be unprotected still
        // counts until disconnected.
        var connected = state.Token is not null;
        // The age counts from the last successful check, or from the connection when none has
        // succeeded; 2.9 days floors to 2.
        var last = connected ? state.SucceededAt ?? state.ConnectedAt : null;
        var server = ServerOf(state);
        return new OnlineLicenseStatusDto(server, connected, state.ConnectedAt, state.CheckedAt, state.SucceededAt, state.Error,
            last is null ? null : (int)Math.Floor((clock.GetUtcNow() - last.Value).TotalDays))
        { Heartbeat = state.Heartbeat, HeartbeatSentAt = state.HeartbeatSentAt, HeartbeatError = state.HeartbeatError };
    }

    /// <summary>Reports what the installation knows about its online connection to the licence service.</summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        Report(await ReadAsync(cancellationToken));
    }

    /// <summary>Tells whether the installation has an active token of the publisher.</summary>
    public async Task<bool> IsConnectedAsync(CancellationToken cancellationToken = default)
    {
        return (await ReadAsync(cancellationToken)).Token is not null;
    }

    /// <summary>Connects the installation with the publisher with the activation key of the
    /// licence, and downloads that licence if the publisher still has a newer one.</summary>
    public async Task<OnlineLicenseStatusDto> ActivateAsync(string activationKey, string? server, string by, CancellationToken cancellationToken = default)
    {
        // An empty server means the stored or configured one, as the operator page offers.
        var address = string.IsNullOrWhiteSpace(server)
            ? ServerOf(await ReadAsync(cancellationToken)) ?? throw new DomainException("publisher_server_invalid", "")
            : NormalizeServer(server);
        using var client = Client(address);
        using var request = new HttpRequestMessage(HttpMethod.Post, "public/publisher/activate")
        {
            Content = JsonContent.Create(new PublisherActivationRequest(activationKey, license.InstallationId, HostVersion.Current))
        };
        HttpResponseMessage response;
        try
        {
            response = await client.SendAsync(request, cancellationToken);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            logger.LogWarning("The publisher {Server} cannot be reached: {Message}", address, exception.Message);
            throw new DomainException(DomainErrorCodes.PublisherUnreachable);
        }
        using (response)
        {
            var code = (int)response.StatusCode;
            if (!response.IsSuccessStatusCode)
            {
                logger.LogWarning("The publisher {Server} refused the activation ({Status})", address, code);
                // Only the three known refusal codes get their own error; any other failed status
                // is reported as unreachable.
                throw new DomainException(code == (int)PublisherCodes.UnknownKey
                    ? DomainErrorCodes.PublisherKeyUnknown
                    : code == (int)PublisherCodes.RevokedKey
                        ? DomainErrorCodes.PublisherKeyRevoked
                        : code == (int)PublisherCodes.LimitReached
                            ? DomainErrorCodes.PublisherLimitReached
                            : DomainErrorCodes.PublisherUnreachable);
            }
            PublisherActivationResponse? answer;
            try
            {
                answer = await response.Content.ReadFromJsonAsync<PublisherActivationResponse>(cancellationToken);
            }
            catch (System.Text.Json.JsonException)
            {
                // The answer is the publisher's, not the installation's: whatever it sends, the
                // activation fails as the rest of the publisher's answers do, and it says so.
                answer = null;
            }
            // An empty token is treated like no answer at all, so no state is written.
            if (answer is null || answer.Token.Length == 0)
            {
                throw new DomainException(DomainErrorCodes.PublisherUnreachable);
            }
            var now = clock.GetUtcNow();
            var state = await ReadAsync(cancellationToken);
            state = state with { Server = address, Token = Protect(answer.Token), ConnectedAt = now, CheckedAt = now, SucceededAt = now, Error = null };
            if (answer.License is not null)
            {
                // The licence is installed before the state is written, so if installing throws,
                // the new token is never stored and the previous state stays as it was.
                await InstallIfNewAsync(answer.License, cancellationToken);
            }
            await WriteAsync(state, cancellationToken);
        }
        return await StatusAsync(cancellationToken);
    }

    /// <summary>Downloads the licences that came out since. Returns the state, whose
    /// <see cref="OnlineLicenseStatusDto.Error"/> tells the reason, if any.</summary>
    public async Task<OnlineLicenseStatusDto> RefreshAsync(CancellationToken cancellationToken = default)
    {
        // One check at a time on this host: the schedule and the button of the administration
        // page share the state below, and neither should see or write it half done.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var state = await ReadAsync(cancellationToken);
            // A DomainException thrown here still releases the gate in the finally below.
            if (state.Token is not { } token)
            {
                throw new DomainException("publisher_not_connected");
            }
            var now = clock.GetUtcNow();
            string? error = null;
            var succeeded = state.SucceededAt;
            if (ServerOf(state) is not { } server)
            {
                error = "publisher_server_missing";
            }
            else if (Unprotect(token) is not { } plain)
            {
                error = "publisher_token_unreadable";
            }
            else if ((error = await DownloadAsync(server, plain, cancellationToken)) is null)
            {
                succeeded = now;
            }
            state = state with { CheckedAt = now, SucceededAt = succeeded, Error = error };
            await WriteAsync(state, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
        return await StatusAsync(cancellationToken);
    }

    /// <summary>Forgets the token of the publisher – the installation keeps the last licence it
    /// got and asks nothing until the key is activated again.</summary>
    public async Task<OnlineLicenseStatusDto> DisconnectAsync(string by, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var state = await ReadAsync(cancellationToken);
            // Only the connection of the moment is forgotten: the answer to the last check and
            // any heartbeat failure belong to it, and they must not outlive the connection.
            state = state with { Token = null, ConnectedAt = null, CheckedAt = null, SucceededAt = null, Error = null, HeartbeatError = null };
            await WriteAsync(state, cancellationToken);
            logger.LogInformation("Installation {InstallationId} disconnected from the publisher by {User}", license.InstallationId, by);
        }
        finally
        {
            _gate.Release();
        }
        return await StatusAsync(cancellationToken);
    }

    /// <summary>Switches the heartbeat of the installation on or off. Switching it on sends a
    /// heartbeat at once.</summary>
    public async Task<OnlineLicenseStatusDto> SetHeartbeatAsync(bool enabled, string by, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        State state;
        try
        {
            state = await ReadAsync(cancellationToken);
            // Switching in either direction clears the last heartbeat error.
            await WriteAsync(state with { Heartbeat = enabled, HeartbeatError = null }, cancellationToken);
            logger.LogInformation("The heartbeat of installation {InstallationId} switched {State} by {User}",
                license.InstallationId, enabled ? "on" : "off", by);
        }
        finally
        {
            _gate.Release();
        }
        // SendHeartbeatAsync takes the gate itself and SemaphoreSlim is not reentrant, so it is
        // called only after the release above; calling it inside the try would wait on itself
        // forever.
        return enabled ? await SendHeartbeatAsync(cancellationToken) : await StatusAsync(cancellationToken);
    }

    /// <summary>Sends this installation's heartbeat to the publisher. Returns the state, whose
    /// <see cref="OnlineLicenseStatusDto.HeartbeatError"/> tells the reason, if any.</summary>
    public async Task<OnlineLicenseStatusDto> SendHeartbeatAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var state = await ReadAsync(cancellationToken);
            // Nothing is sent or written when the heartbeat is off, there is no token or no health
            // collector; the return inside the try still releases the gate.
            if (!state.Heartbeat || state.Token is not { } token || health is null)
            {
                return await StatusAsync(cancellationToken);
            }
            var now = clock.GetUtcNow();
            // The heartbeat covers the time since the last one that got through, when that is
            // less than a week ago, and the last day otherwise.
            var rangeFrom = state.HeartbeatSentAt is { } sent && sent > now.AddDays(-7) ? sent : now.AddDays(-1);
            string? error = null;
            if (ServerOf(state) is not { } server)
            {
                error = "publisher_server_missing";
            }
            else if (Unprotect(token) is not { } plain)
            {
                error = "publisher_token_unreadable";
            }
            else
            {
                var document = await health.CollectAsync(rangeFrom, cancellationToken);
                error = await PostHeartbeatAsync(server, plain, document, cancellationToken);
            }
            // The sent time moves only on success, so after failures the next heartbeat still
            // covers the time since the last one delivered, up to the week above.
            await WriteAsync(state with { HeartbeatSentAt = error is null ? now : state.HeartbeatSentAt, HeartbeatError = error }, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
        return await StatusAsync(cancellationToken);
    }

    private async Task<string?> PostHeartbeatAsync(string address, string token, PublisherHeartbeat heartbeat, CancellationToken cancellationToken)
    {
        using var client = Client(address);
        using var request = new HttpRequestMessage(HttpMethod.Post, "public/publisher/heartbeat") { Content = JsonContent.Create(heartbeat) };
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        HttpResponseMessage response;
        try
        {
            response = await client.SendAsync(request, cancellationToken);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            logger.LogWarning("The heartbeat cannot be sent to {Server}: {Message}", address, exception.Message);
            return "publisher_unreachable";
        }
        using (response)
        {
            return response.StatusCode switch
            {
                System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden => "publisher_token_revoked",
                _ when response.IsSuccessStatusCode => null,
                _ => "publisher_unreachable"
            };
        }
    }

    private async Task<string?> DownloadAsync(string address, string token, CancellationToken cancellationToken)
    {
        using var client = Client(address);
        using var request = new HttpRequestMessage(HttpMethod.Get, "public/publisher/license");
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        HttpResponseMessage response;
        try
        {
            response = await client.SendAsync(request, cancellationToken);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            logger.LogWarning("The licence online cannot be downloaded from {Server}: {Message}", address, exception.Message);
            return "publisher_unreachable";
        }
        using (response)
        {
            switch (response.StatusCode)
            {
                case System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden:
                    logger.LogWarning("The publisher {Server} refused the token of the installation", address);
                    return "publisher_token_revoked";
                // A missing licence has its own code, apart from an unreachable publisher.
                case System.Net.HttpStatusCode.NotFound:
                    return "publisher_no_license";
            }
            if (!response.IsSuccessStatusCode)
            {
                logger.LogWarning("The publisher {Server} answered {Status} to the download of the licence", address, (int)response.StatusCode);
                return "publisher_unreachable";
            }
            PublisherLicenseResponse? answer;
            try
            {
                answer = await response.Content.ReadFromJsonAsync<PublisherLicenseResponse>(cancellationToken);
            }
            catch (System.Text.Json.JsonException)
            {
                answer = null;
            }
            // Unparseable JSON, a missing answer and empty licence content all end as an invalid
            // answer.
            if (answer?.License is not { Length: > 0 } content)
            {
                return "publisher_answer_invalid";
            }
            try
            {
                await InstallIfNewAsync(content, cancellationToken);
                return null;
            }
            catch (DomainException exception)
            {
                // A rejected licence is reported as the answer of the check: the previous
                // licence keeps running.
                logger.LogWarning("The licence downloaded from {Server} was not installed ({Reason})", address, exception.Code);
                // The code of the rejection becomes the error of the state.
                return exception.Code;
            }
        }
    }

    private async Task InstallIfNewAsync(string content, CancellationToken cancellationToken)
    {
        var installed = license.License;
        var incoming = license.Read(content, license.InstallationId);
        // A licence counts as the same when both its id and its issue date match; only then is the
        // install skipped. Read runs either way, so content it cannot read throws before anything
        // is installed.
        if (installed is null || installed.Id != incoming.Id || installed.IssuedAt != incoming.IssuedAt)
        {
            await license.InstallAsync(content, InstalledBy, cancellationToken);
        }
    }

    private HttpClient Client(string address)
    {
        // Each call builds a fresh client, so the default headers below are added once per client
        // and never pile up.
        var client = http.CreateClient(HttpClientName);
        client.BaseAddress = new Uri(address.EndsWith('/') ? address : address + "/");
        client.DefaultRequestHeaders.Add("X-PrileNix-Installation", license.InstallationId.ToString());
        client.DefaultRequestHeaders.Add("X-PrileNix-Version", HostVersion.Current);
        return client;
    }

    private string? ServerOf(State state)
    {
        if (state.Server is { } server)
        {
            return server;
        }
        // A server stored by the activation wins over configuration; the configured one is
        // normalised at each use, so an invalid value throws "publisher_server_invalid" here.
        return configuration?["Publisher:Server"] is { Length: > 0 } configured ? NormalizeServer(configured) : null;
    }

    /// <summary>Normalises an address of the publisher: an https address, or an http address on
    /// the loopback. Everything else is rejected.</summary>
    public static string NormalizeServer(string server)
    {
        // The && binds before the ||: any scheme but http and https fails, and http passes only on
        // the loopback.
        if (!Uri.TryCreate(server.Trim(), UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp
            || uri.Scheme == Uri.UriSchemeHttp && !uri.IsLoopback)
        {
            throw new DomainException("publisher_server_invalid", server);
        }
        return uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
    }

    private string Protect(string token)
    {
        return protection.CreateProtector(Purpose).Protect(token);
    }

    /// <summary>
    /// Returns null instead of throwing, so callers turn an unreadable token into an error code.
    /// </summary>
    private string? Unprotect(string token)
    {
        try
        {
            return protection.CreateProtector(Purpose).Unprotect(token);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // A protected value that cannot be opened back – its key went, or it is not one of
            // ours at all – is as good as a value that is not there.
            return null;
        }
    }

    /// <summary>
    /// One field per column of the installation row; the record is immutable, so each change
    /// replaces the whole state.
    /// </summary>
    private sealed record State
    {
        public string? Server { get; init; }
        public string? Token { get; init; }
        public DateTimeOffset? ConnectedAt { get; init; }
        public DateTimeOffset? CheckedAt { get; init; }
        public DateTimeOffset? SucceededAt { get; init; }
        public string? Error { get; init; }
        public bool Heartbeat { get; init; }
        public DateTimeOffset? HeartbeatSentAt { get; init; }
        public string? HeartbeatError { get; init; }
    }

    private async Task<State> ReadAsync(CancellationToken cancellationToken)
    {
        if (system is null)
        {
            return _memory;
        }
        await using var db = system.CreateContext();
        var record = await db.Installation.AsNoTracking().SingleOrDefaultAsync(r => r.Id == 1, cancellationToken);
        return record is null
            ? new State()
            : new State
            {
                Server = record.PublisherServer,
                Token = record.PublisherToken,
                ConnectedAt = record.PublisherConnectedAt,
                CheckedAt = record.PublisherCheckedAt,
                SucceededAt = record.PublisherSucceededAt,
                Error = record.PublisherError,
                Heartbeat = record.HeartbeatEnabled,
                HeartbeatSentAt = record.HeartbeatSentAt,
                HeartbeatError = record.HeartbeatError
            };
    }

    private async Task WriteAsync(State state, CancellationToken cancellationToken)
    {
        if (system is null)
        {
            // Without a database the state lives only in this instance and is lost with it.
            _memory = state;
        }
        else
        {
            await using var db = system.CreateContext();
            // Reading tolerates a missing row and returns an empty state, but writing does not:
            // SingleAsync throws when the row with Id 1 is absent.
            var record = await db.Installation.SingleAsync(r => r.Id == 1, cancellationToken);
            record.PublisherServer = state.Server;
            record.PublisherToken = state.Token;
            record.PublisherConnectedAt = state.ConnectedAt;
            record.PublisherCheckedAt = state.CheckedAt;
            record.PublisherSucceededAt = state.SucceededAt;
            record.PublisherError = state.Error;
            record.HeartbeatEnabled = state.Heartbeat;
            record.HeartbeatSentAt = state.HeartbeatSentAt;
            record.HeartbeatError = state.HeartbeatError;
            await db.SaveChangesAsync(cancellationToken);
        }
        // Every write reports the connection to the licence service; with a database this follows
        // SaveChangesAsync, so a failed save reports nothing.
        Report(state);
    }

    private void Report(State state)
    {
        // The last contact falls back to the connection time when no check has succeeded.
        license.ReportOnline(state.Token is not null, state.SucceededAt ?? state.ConnectedAt);
    }
}
