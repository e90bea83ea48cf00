/*
 * Serves plugin information and plugin files over HTTP. Two anonymous lists tell the browser
 * client and the portal which enabled plugins to load, with URLs pointing at the anonymous file
 * route that MapPluginClientFiles maps. The management list and the enable switch need the
 * core.plugins.manage permission. The switch writes a PluginState row through CoreDbContext. Once
 * the response completes, it drops the per-database enabled set cached by PluginStates, so later
 * reads see the change.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Plugins;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Infrastructure.Installation;
using PrileNix.Infrastructure.Persistence;
using PrileNix.Infrastructure.Plugins;

namespace PrileNix.Api.Endpoints;

public static class PluginEndpoints
{
    /// <summary>
    /// Prefix of the URLs that FileUrl builds; it has to match the first segment of the route that
    /// MapPluginClientFiles maps.
    /// </summary>
    private const string ClientFilesRoute = "_plugins";

    public static void MapPluginEndpoints(this IEndpointRouteBuilder api)
    {
        var plugins = api.MapGroup("/plugins").WithTags("Plugins");

        plugins.MapGet("/client", (HttpContext http, PluginCatalog catalog, PluginStates states,
            DatabaseCatalog databases, Tenancy tenancy) =>
        {
            // In cloud mode the database comes from the request host's address. Otherwise the
            // PrileNix.Database cookie picks it. An unknown address, a missing cookie or an
            // unknown key all fall back to the default database.
            var database = tenancy.IsCloud
                ? databases.FindByAddress(tenancy.Resolve(http.Request.Host).Address)?.Key ?? databases.Default.Key
                : databases.Find(http.Request.Cookies["PrileNix.Database"])?.Key ?? databases.Default.Key;

            var enabled = states.EnabledIn(database);
            // Lists only loaded plugins that have a client section and are enabled for the chosen
            // database. The URLs carry no leading slash, so they are relative.
            return catalog.Loaded
                .Where(p => p.Manifest.Client is not null && enabled.Contains(p.Manifest.Id))
                .Select(p => new ClientPluginDescriptor(
                    p.Manifest.Id,
                    p.Manifest.Version,
                    p.Manifest.Client!.Assemblies.Select(file => FileUrl(p, file)).ToList(),
                    p.Manifest.Client.EntryAssembly))
                .ToList();
        }).AllowAnonymous();

        plugins.MapGet("/portal", (string? app, HttpContext http, PluginCatalog catalog,
            PluginStates states, DatabaseCatalog databases, Tenancy tenancy) =>
        {
            // Unlike the client list, this ignores the cookie and uses the default database
            // outside cloud mode. A missing app counts as "portal", and the manifest's InApp
            // decides the match. The enabled set is looked up again for each plugin the filter
            // reaches.
            return catalog.Loaded
                .Where(p => p.Manifest.Portal is { } portal &&
                            portal.InApp(app ?? "portal") &&
                            states.EnabledIn(tenancy.IsCloud
                                ? databases.FindByAddress(tenancy.Resolve(http.Request.Host).Address)?.Key ?? databases.Default.Key
                                : databases.Default.Key).Contains(p.Manifest.Id))
                .Select(p => new ClientPluginDescriptor(
                    p.Manifest.Id,
                    p.Manifest.Version,
                    p.Manifest.Portal!.Assemblies.Select(file => FileUrl(p, file)).ToList(),
                    p.Manifest.Portal.EntryAssembly))
                .ToList();
        }).AllowAnonymous();

        plugins.MapGet("/", async (
                PluginCatalog catalog,
                CoreDbContext db,
                PluginStates states,
                ICurrentDatabase database,
                CancellationToken ct) =>
        {
            // Stored switches are keyed case-insensitively by plugin id. A plugin with no row
            // reports its manifest's EnabledByDefault as Enabled, while Active comes separately
            // from the set PluginStates holds for this database.
            var stored = await db.PluginStates.AsNoTracking()
                .ToDictionaryAsync(s => s.PluginId, s => s.Enabled, StringComparer.OrdinalIgnoreCase, ct);

            var active = states.EnabledIn(database.Key);
            // catalog.All also covers plugins that failed to load, so their IsLoaded and Error
            // values appear in the list.
            return catalog.All.Select(p => new PluginInfo(
                p.Manifest.Id,
                p.Manifest.Name,
                p.Manifest.Version,
                p.Manifest.Description,
                p.Manifest.Dependencies,
                p.IsLoaded,
                stored.TryGetValue(p.Manifest.Id, out var enabled) ? enabled : p.Manifest.EnabledByDefault,
                p.Error,
                Active: active.Contains(p.Manifest.Id),
                RequiresLicense: p.Manifest.RequiresLicense,
                Licensed: states.IsLicensed(database.Key, p.Manifest))
            {
                Descriptions = p.Manifest.Descriptions,
                Distribution = p.Manifest.Distribution,
                Customers = p.Manifest.Customers,
                Requirements = Requirements(p.Manifest),
                NotDistributed = states.DistributionRefusal(p.Manifest)
            }).ToList();
        }).RequirePermission("core.plugins.manage");

        plugins.MapPut("/{id}", async (
                string id,
                SetPluginEnabledRequest request,
                HttpContext http,
                PluginCatalog catalog,
                CoreDbContext db,
                PluginStates states,
                ICurrentDatabase database,
                TimeProvider clock,
                CancellationToken ct) =>
        {
            var plugin = catalog.Find(id) ?? throw new DomainException("plugin_not_found", id);
            // Distribution and licence are checked only when enabling, so switching a plugin off
            // skips both checks.
            if (request.Enabled && !states.IsDistributed(plugin.Manifest))
                throw new DomainException("plugin_not_distributed", plugin.Manifest.Name);

            if (request.Enabled && !states.IsLicensed(database.Key, plugin.Manifest))
                throw new DomainException("license_plugin_not_included", plugin.Manifest.Name);

            var state = await db.PluginStates.FindAsync([plugin.Manifest.Id], ct);
            // The row is found or added under the manifest's id rather than under the id taken
            // from the route.
            state ??= db.PluginStates.Add(new PluginState { PluginId = plugin.Manifest.Id }).Entity;
            state.Enabled = request.Enabled;
            state.UpdatedAt = clock.GetUtcNow();

            // The cached set of enabled plugins is dropped once the response has completed.
            var key = database.Key;
            // The key is read into a local during the request, so the callback, which runs after
            // the response, does not touch the request's ICurrentDatabase.
            http.Response.OnCompleted(() =>
            {
                states.Invalidate(key);
                return Task.CompletedTask;
            });

            return Results.NoContent();
        }).RequirePermission("core.plugins.manage");
    }

    /// <summary>
    /// Lists what the plugin requires: the core version it targets and its
    /// other requirements.
    /// </summary>
    private static List<string> Requirements(PluginManifest manifest)
    {
        var lines = new List<string>();

        if (!string.IsNullOrWhiteSpace(manifest.Host))
            lines.Add($"core {manifest.Host}");

        // A core entry equal to Host is skipped so it isn't listed twice. With Host "2.0" and
        // Requires {core: 2.0, search: 1.1}, the result is ["core 2.0", "search 1.1"]. A core
        // entry of "2.1" would be kept alongside "core 2.0".
        lines.AddRange(manifest.Requires
            .Where(r => r.Key != "core" || r.Value != manifest.Host)
            .Select(r => $"{r.Key} {r.Value}"));

        return lines;
    }

    private static string FileUrl(PluginDescriptor plugin, string file)
    {
        // Only the file-name part of the declared entry is looked up in the client folder. When
        // that file exists, its last write time in UTC ticks is appended in hex, so v becomes
        // "1.4.0-" followed by those digits and changes whenever the file is rewritten. A missing
        // file gives just the version.
        var fullPath = Path.Combine(plugin.ClientDirectory, Path.GetFileName(file));
        var stamp = File.Exists(fullPath)
            ? "-" + File.GetLastWriteTimeUtc(fullPath).Ticks.ToString("x", System.Globalization.CultureInfo.InvariantCulture)
            : "";
        return $"{ClientFilesRoute}/{plugin.Manifest.Id}/{file}?v={Uri.EscapeDataString(plugin.Manifest.Version + stamp)}";
    }

    public static void MapPluginClientFiles(this IEndpointRouteBuilder app)
    {
        app.MapGet("/_plugins/{id}/{file}", (string id, string file, PluginCatalog catalog) =>
        {
            var plugin = catalog.Find(id);
            // The requested name is matched case-insensitively against the client and portal
            // assemblies of a loaded plugin, and the declared spelling is what gets used. An
            // unknown or unloaded plugin yields null.
            var declared = plugin is { IsLoaded: true }
                ? (plugin.Manifest.Client?.Assemblies ?? [])
                    .Concat(plugin.Manifest.Portal?.Assemblies ?? [])
                    .FirstOrDefault(a => string.Equals(a, file, StringComparison.OrdinalIgnoreCase))
                : null;

            // Only files a plugin declares, and only from its own folder:
            // scripts run in every browser and this URL is anonymous.
            if (declared is null || declared != Path.GetFileName(declared))
                return Results.NotFound();

            // declared is known here to be a bare file name, so the combined path stays in the
            // plugin's client folder.
            var path = Path.Combine(plugin!.ClientDirectory, declared);
            if (!File.Exists(path))
                return Results.NotFound();

            // Sent as raw bytes, with the file's last write time as Last-Modified.
            return Results.File(path, contentType: "application/octet-stream",
                lastModified: File.GetLastWriteTimeUtc(path));
        }).AllowAnonymous().ExcludeFromDescription();
    }
}
