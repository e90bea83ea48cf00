/*
 * Runs updates for an installation made of files on disk run as a system service. Configuration
 * comes from the app's appsettings files and environment variables. AppFiles performs the swap and
 * restore of the app folder, and the release signature files are copied in after it. StopAsync
 * reads splash and brand headers from the running app before stopping the service, and Page shows
 * them on a maintenance page while the service is down. Migrations and trial runs start
 * PrileNix.Api.dll through dotnet.
 */
using Microsoft.Extensions.Configuration;
using PrileNix.Contracts.Plugins;
using PrileNix.Infrastructure.Installation;
using PrileNix.Licensing;

namespace PrileNix.Updater;

/// <summary>Линейка: каталог на диске, service.</summary>
public sealed class FilesDeployment : IDeployment
{
    private readonly UpdateOptions _options;
    private readonly byte[] _publicKey;
    private readonly ICommandRunner _commands;
    private readonly ServiceControl _service;
    /// <summary>
    /// Set by StopAsync and read by Page. It is (null, null) if Page runs first or the app gave no
    /// headers.
    /// </summary>
    private (string Splash, string Brand) _splash;

    public FilesDeployment(UpdateOptions options, byte[] publicKey, ICommandRunner commands)
    {
        _options = options;
        _publicKey = publicKey;
        _commands = commands;
        _service = new ServiceControl(options.Service, commands);
        Files = new AppFiles(options.Root);
        // Later sources override earlier ones, so environment variables beat
        // appsettings.<Environment>.json, which beats appsettings.json. Both files are optional.
        Configuration = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(Files.App, "appsettings.json"), optional: true)
            .AddJsonFile(Path.Combine(Files.App, "appsettings." + options.Environment + ".json"), optional: true)
            .AddEnvironmentVariables()
            .Build();
        Tools = new LocalDatabaseTools(new PostgresTools(Configuration));
    }

    public AppFiles Files { get; }
    public string Root => Files.Root;
    public IConfiguration Configuration { get; }
    public IDatabaseTools Tools { get; }
    public bool Managed => _service.Managed;
    public string Url => _options.Url ?? UrlOf(Configuration);

    /// <summary>Kestrel-дегі алғашқы адрестен – `0.0.0.0:5080` → `http://localhost:5080`.</summary>
    public static string UrlOf(IConfiguration configuration)
    {
        // Only the first endpoint with a non-empty Url is used, and with none the default is port
        // 5080.
        var bound = configuration.GetSection("Kestrel:Endpoints").GetChildren()
            .Select(e => e["Url"])
            .FirstOrDefault(u => !string.IsNullOrEmpty(u));
        if (bound is null)
        {
            return "http://localhost:5080";
        }
        foreach (var any in new[] { "0.0.0.0", "[::]", "//*", "//+" })
        {
            bound = bound.Replace(any, any.StartsWith("//", StringComparison.Ordinal) ? "//localhost" : "localhost", StringComparison.Ordinal);
        }
        return bound.TrimEnd('/');
    }

    public string? InstalledVersion() => Files.InstalledVersion(_publicKey);
    public bool HasPrevious => Directory.Exists(Files.Previous);

    public Task DropPreviousAsync(CancellationToken cancellationToken)
    {
        if (HasPrevious)
        {
            Directory.Delete(Files.Previous, recursive: true);
        }
        return Task.CompletedTask;
    }

    public string? PreviousVersion()
    {
        try
        {
            // A previous folder whose version cannot be read counts as having no version.
            return Directory.Exists(Files.Previous) ? AppFiles.VersionOf(Files.Previous, _publicKey) : null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    public List<PluginManifest> KeptPlugins(string package) => Files.KeptPlugins(Path.Combine(package, "app"));

    public Task PrepareAsync(PrileNix.Licensing.ReleaseSignature.Content release, string package, Action<string> log, CancellationToken cancellationToken)
    {
        // Nothing is built ahead of the swap here.
        return Task.CompletedTask;
    }

    public Task<Health.State?> HealthAsync(CancellationToken cancellationToken) => Health.ReadAsync(Url, cancellationToken);

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _splash = await SplashOfAsync(Url, cancellationToken);
        await _service.StopAsync(cancellationToken);
    }

    /// <summary>
    /// A failed request, timeout or non-success reply yields (null, null); a missing header yields
    /// null in its place.
    /// </summary>
    public static async Task<(string Splash, string Brand)> SplashOfAsync(string url, CancellationToken cancellationToken)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            using var response = await http.GetAsync(url.TrimEnd('/') + "/api/client/splash", cancellationToken);
            return response.IsSuccessStatusCode
                ? (response.Headers.TryGetValues("X-PrileNix-Splash", out var s) ? s.FirstOrDefault() : null,
                    response.Headers.TryGetValues("X-PrileNix-Brand", out var b) ? b.FirstOrDefault() : null)
                : (null, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            return (null, null);
        }
    }

    public Task StartAsync(CancellationToken cancellationToken) => _service.StartAsync(cancellationToken);

    public IDisposable? Page(string version, Action<string> log)
    {
        // No page is served for https addresses.
        if (Url.StartsWith("https", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        try
        {
            return new MaintenancePage(Url, version, _splash.Splash, _splash.Brand);
        }
        catch (Exception ex) when (ex is System.Net.HttpListenerException or PlatformNotSupportedException or ArgumentException)
        {
            log($"  (no page of the break at {Url}: {ex.Message})");
            return null;
        }
    }

    public Task SwapAsync(PrileNix.Licensing.ReleaseSignature.Content release, string package, Action<string> log, CancellationToken cancellationToken)
    {
        var installed = ReleaseSignature.ReadInstalled(Files.App, _publicKey);
        // Lists the files of the installed signed release for Files.Swap, or null when no signed
        // release is installed.
        var shipped = installed is null ? null : installed.Files.Keys.ToList();
        var kept = Files.Swap(Path.Combine(package, "app"), shipped);
        // The signature files are copied after the swap and overwrite those in the app folder.
        File.Copy(Path.Combine(package, "release.sig"), Path.Combine(Files.App, "release.sig"), overwrite: true);
        File.Copy(Path.Combine(package, "release.json"), Path.Combine(Files.App, "release.json"), overwrite: true);
        log($"  kept {kept.Count} own file(s) of the installation (configuration, data, extra plugins).");
        return Task.CompletedTask;
    }

    public Task<string> MigrateAsync(CancellationToken cancellationToken)
        => HostAsync(Files.App, new[] { "--migrate" }, cancellationToken);
    public Task RestoreAsync(CancellationToken cancellationToken)
    {
        Files.Restore();
        return Task.CompletedTask;
    }

    public ITrialHost TrialHost(TrialPaths paths) => new FilesTrialHost(this, paths, _options, _publicKey, _commands);

    public Task<string> HostAsync(string app, IReadOnlyList<string> arguments, CancellationToken cancellationToken)
    {
        return _commands.RunAsync(
            "dotnet",
            [Path.Combine(app, "PrileNix.Api.dll"), .. arguments],
            new CommandOptions(WorkingDirectory: app, Environment: new Dictionary<string, string>
            {
                ["ASPNETCORE_ENVIRONMENT"] = _options.Environment,
                ["DOTNET_ENVIRONMENT"] = _options.Environment,
            }), cancellationToken);
    }
}
