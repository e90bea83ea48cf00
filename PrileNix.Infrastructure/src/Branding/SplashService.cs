using System.Net;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using PrileNix.Contracts.Branding;
using PrileNix.Domain;
using PrileNix.Infrastructure.Installation;

namespace PrileNix.Infrastructure.Branding;

/// <summary>
/// The opening animations: the catalogue, a cache of their markup, and the maintenance page
/// that shows one of them.
/// </summary>
public static partial class SplashAnimations
{
    /// <summary>The animation a system starts with, and the one an unknown id falls back to.</summary>
    public const string Default = "writing";

    public const string Header = "X-PrileNix-Splash";

    public const string BrandHeader = "X-PrileNix-Brand";

    /// <summary>
    /// SetAsync accepts only these ids, and Normalize maps anything else to the default. Each id
    /// needs an embedded resource ending in ".Branding.Splash.{id}.svg".
    /// </summary>
    public static IReadOnlyList<string> Ids { get; } = ["writing", "receipt", "stamp", "calm"];

    /// <summary>
    /// Dictionary is not thread-safe, so every access goes through the lock on this instance.
    /// </summary>
    private static readonly Dictionary<string, string> Cache = new(StringComparer.Ordinal);

    /// <summary>The id asked for, or the default when it is no animation of this catalogue.</summary>
    public static string Normalize(string? id) => id is not null && Ids.Contains(id) ? id : Default;

    /// <summary>
    /// The markup of one animation, read once from the assembly's embedded resources and cached.
    /// </summary>
    public static string Svg(string? id)
    {
        var name = Normalize(id);
        // The read stays inside the lock, so concurrent first callers load a resource only once.
        lock (Cache)
        {
            if (Cache.TryGetValue(name, out var cached)) return cached;

            var assembly = typeof(SplashAnimations).Assembly;
            // Single throws when no resource or more than one ends with this suffix, for example
            // an id in Ids without its file.
            var resource = assembly.GetManifestResourceNames()
                .Single(r => r.EndsWith($".Branding.Splash.{name}.svg", StringComparison.Ordinal));
            using var stream = assembly.GetManifestResourceStream(resource)!;
            using var reader = new StreamReader(stream);
            return Cache[name] = reader.ReadToEnd();
        }
    }

    /// <summary>
    /// The markup of one animation in a brand's words and colours: the two-part wordmark is
    /// replaced by the brand's, the accent colour by the brand's accent. The default brand gets
    /// the markup unchanged.
    /// </summary>
    public static string Svg(string? id, BrandInfo? brand)
    {
        var svg = Svg(id);
        // A null brand also gets the markup unchanged.
        if (brand is null || brand.IsDefault) return svg;

        // Encoded because the words are placed into the markup's text.
        var lead = WebUtility.HtmlEncode(brand.MarkLead);
        var tail = WebUtility.HtmlEncode(brand.MarkTail);

        // This runs before the plain ">SyvaRio<" replacement below. Otherwise that replacement
        // would change the text first and the pattern would no longer match. The merged text keeps
        // the tail right after the lead, whatever their lengths.
        svg = WritingMark().Replace(svg,
            $"""<text class="tfs-w-text tfs-w-free" x="240" y="88" text-anchor="middle">{lead}<tspan class="tfs-w-text tfs-w-crm">{tail}</tspan></text>""");

        // The wordmark drawn at a fixed position is stretched to the width the original took.
        svg = svg
            .Replace(
                """x="174" y="86" text-anchor="middle">SyvaRio</text>""",
                $"""x="174" y="86" text-anchor="middle" textLength="208" lengthAdjust="spacingAndGlyphs">{lead}</text>""",
                StringComparison.Ordinal)
            .Replace(""">SyvaRio<""", $""">{lead}<""", StringComparison.Ordinal)
            .Replace(""">CRM<""", $""">{tail}<""", StringComparison.Ordinal)
            .Replace("#0f6cbd", brand.Accent, StringComparison.Ordinal);

        return brand.Apply(svg);
    }

    /// <summary>
    /// Matches only the literal words SyvaRio and CRM. If the source wordmark is changed, nothing
    /// matches and the wordmark is left unreplaced.
    /// </summary>
    [GeneratedRegex("<text class=\"tfs-w-text tfs-w-free\"[^>]*>SyvaRio</text>\\s*<text class=\"tfs-w-text tfs-w-crm\"[^>]*>CRM</text>")]
    private static partial Regex WritingMark();

    /// <summary>
    /// The page shown while the system is being updated. Everything is inline, so the file stands
    /// alone. It polls the health check and reloads once that answers without the maintenance header.
    /// </summary>
    public static string MaintenancePage(string? id, string? version = null,
        BrandInfo? brand = null)
    {
        // Without a brand, the title and texts use the PrileNix brand.
        brand ??= BrandInfo.PrileNix;
        // An empty version is treated as no version.
        string? v = version is { Length: > 0 } ? WebUtility.HtmlEncode(version) : null;
        var pl = v is null
            ? "Trwa aktualizacja systemu. Strona odświeży się sama, gdy system wróci."
            : $"{WebUtility.HtmlEncode(brand.Name)} jest aktualizowany do wersji {v}. Strona odświeży się sama, gdy system wróci.";
        var en = v is null
            ? "The system is being updated. This page reloads itself when the system is back."
            : $"{WebUtility.HtmlEncode(brand.Name)} is being updated to version {v}. This page reloads itself when the system is back.";

        // The $$ raw string keeps single braces literal for the CSS and script. The header the
        // script checks is written out here and must match the one the server sends during
        // maintenance.
        return $$"""
                <!doctype html>
                <html lang="pl">
                <head>
                  <meta charset="utf-8"><meta name="viewport" content="width=device-width, initial-scale=1">
                  <title>{{WebUtility.HtmlEncode(brand.Name)}} – aktualizacja</title>
                  <style>
                    :root { --app-bg: #f5f6f8; --app-surface: #ffffff; --app-text: #1f2933; --app-muted: #5f6b7a; --app-accent: {{brand.Accent}}; }
                    @media (prefers-color-scheme: dark) {
                      :root { --app-bg: #1b1f24; --app-surface: #262b31; --app-text: #e6e9ed; --app-muted: #a3acb8; --app-accent: {{(brand.IsDefault ? "#6cb4ff" : brand.AccentDark)}}; }
                    }
                    body { font-family: system-ui, sans-serif; display: grid; min-height: 100vh; place-items: center; margin: 0;
                      background: var(--app-bg); color: var(--app-text); }
                    main { max-width: 520px; padding: 32px; text-align: center; }
                    .splash svg { width: min(360px, 80vw); height: auto; }
                    h1 { font-size: 22px; } p { color: var(--app-muted); }
                  </style>
                </head>
                <body>
                  <main>
                    <div class="splash" aria-hidden="true">{{Svg(id, brand)}}</div>
                    <h1>Trwa aktualizacja systemu</h1>
                    <p>{{pl}}</p>
                    <p lang="en">{{en}}</p>
                  </main>
                  <script>
                    setInterval(async () => {
                      try {
                        const r = await fetch("/health", { cache: "no-store" });
                        if (r.ok && !r.headers.has("X-PrileNix-Maintenance")) { location.reload(); }
                      } catch { }
                    }, 5000);
                  </script>
                </body>
                </html>
                """;
    }
}

/// <summary>The opening animation chosen for the whole system.</summary>
public sealed class SplashService
{
    private IConfiguration configuration;

    private ILogger<SplashService> logger;

    private SystemDatabase? system;

    private BrandInfo? brand;

    /// <summary>The configuration key naming the file this host writes its maintenance page to; absent, none is written.</summary>
    public const string MaintenancePageKey = "Branding:MaintenancePage";

    /// <summary>
    /// Cached for the life of this instance. After the first read, only SetAsync changes it, so a
    /// value changed in the database by another process is not seen.
    /// </summary>
    private string? _chosen;

    /// <summary>Where the choice is kept when there is no system database: one value per process.</summary>
    private string? _memory;

    public SplashService(IConfiguration configuration, ILogger<SplashService> logger,
        SystemDatabase? system = null, BrandInfo? brand = null)
    {
        this.configuration = configuration;
        this.logger = logger;
        this.system = system;
        this.brand = brand;
    }

    /// <summary>The animation the system plays; an unknown stored value is the default.</summary>
    public async Task<string> GetAsync(CancellationToken cancellationToken = default)
    {
        if (_chosen is not null) return _chosen;

        // Without a system database, the in-process value is used; null means the default.
        var stored = _memory;
        if (system is not null)
        {
            await using var db = system.CreateContext();
            // The choice lives on the single installation row with Id 1. A missing row reads as
            // null, which gives the default.
            stored = await db.Installation.AsNoTracking().Where(r => r.Id == 1)
                .Select(r => r.SplashAnimation).SingleOrDefaultAsync(cancellationToken);
        }

        return _chosen = SplashAnimations.Normalize(stored);
    }

    /// <summary>Choosing one; an unknown id is refused as a domain error. Then the page is rewritten, if this host has one.</summary>
    public async Task<string> SetAsync(string id, CancellationToken cancellationToken = default)
    {
        // Exact, case-sensitive match. Unlike GetAsync, an unknown id is refused here rather than
        // normalized.
        if (!SplashAnimations.Ids.Contains(id))
            throw new DomainException("splash_unknown", id);

        if (system is null)
        {
            _memory = id;
        }
        else
        {
            await using var db = system.CreateContext();
            // Unlike GetAsync, a missing row throws here.
            var record = await db.Installation.SingleAsync(r => r.Id == 1, cancellationToken);
            // The default is stored as null. GetAsync maps null back to the default, so both mean
            // the same.
            record.SplashAnimation = id == SplashAnimations.Default ? null : id;
            await db.SaveChangesAsync(cancellationToken);
        }

        // Set only after the save succeeds, so a failed save leaves the cache unchanged.
        _chosen = id;
        // Runs after _chosen is set, so the GetAsync inside it returns the new id without a
        // database read.
        await WriteMaintenancePageAsync(cancellationToken);
        return id;
    }

    /// <summary>
    /// Writes this host's maintenance page with the chosen animation to the configured file,
    /// creating its directory. Without a configured file nothing is written.
    /// </summary>
    public async Task WriteMaintenancePageAsync(CancellationToken cancellationToken = default)
    {
        var path = configuration[MaintenancePageKey];
        if (string.IsNullOrEmpty(path)) return;

        try
        {
            // GetAsync may read the database here. A failure of one of the caught types is logged,
            // not thrown.
            var html = SplashAnimations.MaintenancePage(await GetAsync(cancellationToken), brand: brand);
            // Resolving to a full path first means a bare file name still has a directory.
            // CreateDirectory does nothing when it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            await File.WriteAllTextAsync(path, html, cancellationToken);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or DbUpdateException or InvalidOperationException)
        {
            // Best-effort and never fatal: a failed write leaves the page written before.
            logger.LogWarning(ex, "The page of a break was not written to {Path}.", path);
        }
    }
}
