// Stand-in for the KSeF client library (KSeF.Client, not served): the DI setup
// PrileNix.Ksef.Server's KsefClientSet calls.
using KSeF.Client.Api.Services;
using KSeF.Client.Core.Interfaces.Clients;
using KSeF.Client.Core.Interfaces.Services;
using KSeF.Client.Http;
using Microsoft.Extensions.DependencyInjection;

namespace KSeF.Client.DI;

public sealed class KSeFClientOptions
{
    /// <summary>The KSeF API address the client talks to.</summary>
    public string BaseUrl { get; set; } = "";
}

public static class ServiceCollectionExtensions
{
    internal const string ApiClient = "KSeF";
    internal const string LighthouseClientName = "KSeF.Lighthouse";

    /// <summary>IKSeFClient and IAuthorizationClient against the configured BaseUrl.</summary>
    public static IServiceCollection AddKSeFClient(this IServiceCollection services, Action<KSeFClientOptions> configure)
    {
        var options = new KSeFClientOptions();
        configure(options);
        services.AddSingleton(options);
        services.AddHttpClient(ApiClient, c => c.BaseAddress = Base(options.BaseUrl));
        services.AddSingleton<IKSeFClient, KSeFClient>();
        services.AddSingleton<IAuthorizationClient, AuthorizationClient>();
        services.AddSingleton<CertificateClient>();
        return services;
    }

    /// <summary>ICryptographyService; with Blocking the certificates are fetched at once, with Disabled on WarmupAsync.</summary>
    public static IServiceCollection AddCryptographyClient(this IServiceCollection services, CryptographyServiceWarmupMode warmupMode)
    {
        services.AddSingleton<ICryptographyService>(sp =>
        {
            var service = new CryptographyService(sp.GetRequiredService<CertificateClient>());
            if (warmupMode == CryptographyServiceWarmupMode.Blocking)
                service.WarmupAsync(CancellationToken.None).GetAwaiter().GetResult();
            return service;
        });
        return services;
    }

    /// <summary>ILighthouseClient against the given Latarnia address.</summary>
    public static IServiceCollection AddLighthouseClient(this IServiceCollection services, string baseUrl)
    {
        services.AddHttpClient(LighthouseClientName, c => c.BaseAddress = Base(baseUrl));
        services.AddSingleton<ILighthouseClient, LighthouseClient>();
        return services;
    }

    // Relative paths are joined after the last '/', so the address must end with one.
    private static Uri Base(string url) => new(url.EndsWith('/') ? url : url + "/");
}
