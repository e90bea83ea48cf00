using Microsoft.Extensions.DependencyInjection;

namespace PrileNix.Contracts.Portal;

/// <summary>
/// PortalApp sees only instances registered directly. One added by factory or type falls back to
/// the defaults.
/// </summary>
public static class PortalServiceCollectionExtensions
{
    /// <summary>
    /// Each call adds another singleton, so a repeated item appears twice.
    /// </summary>
    public static IServiceCollection AddPortalMenuItem(
        this IServiceCollection services, PortalMenuItem item) =>
        services.AddSingleton(item);

    /// <summary>
    /// The last <see cref="PortalAppInfo"/> instance registered in the service
    /// collection, or the portal's defaults when none is registered.
    /// </summary>
    public static PortalAppInfo PortalApp(this IServiceCollection services) =>
        services.LastOrDefault(d => d.ServiceType == typeof(PortalAppInfo))
            ?.ImplementationInstance as PortalAppInfo
        ?? new PortalAppInfo(PortalAppInfo.PortalId, "/portal/");
}
