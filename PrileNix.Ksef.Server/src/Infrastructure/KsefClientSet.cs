using KSeF.Client.Api.Services;
using KSeF.Client.Core.Interfaces.Clients;
using KSeF.Client.Core.Interfaces.Services;
using KSeF.Client.DI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace PrileNix.Ksef.Server.Infrastructure;

/// <summary>One KSeF environment, wired through the official SDK. Every outgoing
/// connection terminates here; the SDK owns auth, encryption and session mechanics. Built once
/// per environment and long-lived.</summary>
public sealed class KsefClientSet : IDisposable
{
    private readonly ServiceProvider _provider;
    private bool _warm;
    private readonly SemaphoreSlim _warmup = new(1, 1);

    public KsefClientSet(string apiUrl, string lighthouseUrl, ILoggerFactory loggerFactory)
    {
        var services = new ServiceCollection();
        // Must precede AddLogging, which adds a factory only when none exists, so the caller's
        // factory wins.
        services.AddSingleton(loggerFactory);
        services.AddLogging();
        services.AddKSeFClient(c => c.BaseUrl = apiUrl);
        services.AddCryptographyClient(CryptographyServiceWarmupMode.Disabled);   // warmup runs on demand in CryptographyAsync
        services.AddLighthouseClient(lighthouseUrl);
        // ValidateOnBuild reports missing SDK registrations here rather than at first client
        // access.
        _provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true });
    }

    public IKSeFClient Client => _provider.GetRequiredService<IKSeFClient>();
    public IAuthorizationClient Authorization => _provider.GetRequiredService<IAuthorizationClient>();
    public ILighthouseClient Lighthouse => _provider.GetRequiredService<ILighthouseClient>();

    /// <summary>Cryptography warmup (certificate fetch) is mandatory before login.</summary>
    public async Task<ICryptographyService> CryptographyAsync(CancellationToken cancellationToken)
    {
        var crypto = _provider.GetRequiredService<ICryptographyService>();
        // Lock-free fast path once warm; the check repeats under the semaphore so concurrent first
        // callers warm up only once.
        if (_warm) return crypto;
        await _warmup.WaitAsync(cancellationToken);
        try
        {
            // _warm is set only after WarmupAsync completes, so a failed or cancelled warmup is
            // retried by the next call.
            if (!_warm) { await crypto.WarmupAsync(cancellationToken); _warm = true; }
        }
        finally { _warmup.Release(); }
        return crypto;
    }

    public void Dispose() { _provider.Dispose(); _warmup.Dispose(); }
}
