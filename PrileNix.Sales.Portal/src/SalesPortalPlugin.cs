using Microsoft.Extensions.DependencyInjection;
using PrileNix.Contracts.Localization;
using PrileNix.Contracts.Portal;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Portal;

/// <summary>
/// Portal plugin: the signed-in account's own sales documents and account page.
/// </summary>
public sealed class SalesPortalPlugin : IPortalPlugin
{
    /// <summary>
    /// Base route of this plugin's server API; the auth endpoints and the pages' requests are all
    /// built from it.
    /// </summary>
    public const string Api = "public/sales/portal";

    public void Configure(IServiceCollection services)
    {
        services.AddLocalizationResources(typeof(SalesPermissions).Assembly);

        services.AddSingleton(new PortalAuthOptions(
            "login",
            $"{Api}/refresh",
            $"{Api}/logout-all"));

        var portal = services.PortalApp();
        // The documents menu entry is added only when the app is the portal; the account entry
        // below is added either way.
        if (portal.IsPortal)
        {
            services.AddPortalMenuItem(new PortalMenuItem("Sales.Portal.Documents", "documents", 80, true));
        }

        services.AddPortalMenuItem(new PortalMenuItem("Sales.Portal.Account", "account", 90, true));
    }

    /// <summary>The page a sign-in should return to, relative to the app's base path;
    /// falls back when the value is empty or not a valid portal path.</summary>
    public static string SafeReturn(string? value, PortalAppInfo app, string fallback = "")
    {
        // An empty string is treated like null, so it falls back.
        var target = value is { Length: > 0 } ? value : null;
        // Relative targets are checked as if under the base path; targets starting with '/' are
        // checked as given.
        if (target is not null
            && PortalPaths.IsValid(target.StartsWith('/') ? target : app.BasePath + target))
        {
            // Strips the base path so the result is relative to it: with base "/portal/",
            // "/portal/documents" becomes "documents".
            return target.StartsWith(app.BasePath, StringComparison.Ordinal)
                ? target[app.BasePath.Length..]
                : target;
        }

        return fallback;
    }
}
