using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace PrileNix.Contracts.Server;

/// <summary>The provider a guarded endpoint checks against is the last registered one that is configured; when none
/// is configured there is no provider.</summary>
public static class CaptchaServiceCollectionExtensions
{
    public static async Task<ICaptchaVerifier?> GetCaptchaVerifierAsync(this IServiceProvider services, CancellationToken cancellationToken = default)
    {
        // Reversed so the verifier registered last is asked first and wins; each IsConfiguredAsync
        // is awaited in turn until one answers true.
        foreach (var verifier in services.GetServices<ICaptchaVerifier>().Reverse())
            if (await verifier.IsConfiguredAsync(cancellationToken))
                return verifier;

        return null;
    }

    /// <summary>What the check needs from the browser — null when no provider is configured.</summary>
    public static async Task<CaptchaWidgetDto?> GetCaptchaWidgetAsync(this IServiceProvider services, CancellationToken cancellationToken = default)
    {
        var verifier = await services.GetCaptchaVerifierAsync(cancellationToken);

        return verifier is null ? null : await verifier.GetWidgetAsync(cancellationToken);
    }

    /// <summary>
    /// Each call adds another registration rather than replacing one, so registration order sets
    /// precedence when several are configured.
    /// </summary>
    public static IServiceCollection AddCaptchaVerifier<TVerifier>(this IServiceCollection services) where TVerifier : class, ICaptchaVerifier =>
        services.AddSingleton<ICaptchaVerifier, TVerifier>();
}
