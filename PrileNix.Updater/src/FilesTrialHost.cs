using Npgsql;
using PrileNix.Infrastructure;
using PrileNix.Licensing;

namespace PrileNix.Updater;

/// <summary>The trial of a Files installation: a sizing copy of the system database (<see cref="TrialDatabases"/>), the
/// package under <c>app</c>, its own <c>data</c> folder, a service of its own, and a free port of its own — the production is
/// never touched.</summary>
public sealed class FilesTrialHost : ITrialHost
{
    private FilesDeployment io;
    private TrialPaths ip;
    private UpdateOptions iq;
    private byte[] ir;
    private readonly ICommandRunner it;

    public FilesTrialHost(FilesDeployment deployment, TrialPaths paths, UpdateOptions options, byte[] publicKey, ICommandRunner commands)
    {
        io = deployment;
        ip = paths;
        iq = options;
        ir = publicKey;
        it = commands;
    }

    /// <summary>
    /// For example, environment "Production" gives appsettings.Production.json.
    /// </summary>
    private string SettingsName => "appsettings." + iq.Environment + ".json";

    public const string FirewallRule = "PrileNix trial";
    private const string CaddyBegin = "# >>> PrileNix trial", CaddyEnd = "# <<< PrileNix trial";

    /// <summary>The <c>service</c>'s sibling that serves the trial.</summary>
    private string ServiceName
    {
        // Null without a service. A service "Crm" gives "Crm-Trial".
        get { var name = iq.Service; return string.IsNullOrEmpty(name) ? null : name + "-Trial"; }
    }

    /// <summary>The proxy standing in front of the production, beside <c>app</c>.</summary>
    private string CaddyFolder => Path.Combine(io.Root, "caddy");

    private string Caddyfile => Path.Combine(CaddyFolder, "Caddyfile");

    private string PublicUrl => io.Configuration["PublicApi:BaseUrl"] is { Length: > 0 } url ? url : "http://" + Environment.MachineName;

    /// <summary>
    /// A relative Files:Root resolves against the installation's app folder.
    /// </summary>
    private string FilesRoot => Path.GetFullPath(io.Configuration["Files:Root"] ?? "data/files", io.Files.App);

    public int DefaultPort => PublicUrl.StartsWith("https", StringComparison.OrdinalIgnoreCase) ? 8443 : 5081;
    public string UrlOf(int port) => new UriBuilder(PublicUrl) { Port = port, Path = "" }.Uri.GetLeftPart(UriPartial.Authority);

    public Task<List<UpdateProblem>> ProblemsAsync(int port, CancellationToken cancellationToken)
    {
        var problems = new List<UpdateProblem>();
        var used = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Select(endpoint => endpoint.Port).ToHashSet();
        // The trial needs two ports: its public port and the next one, where the host listens
        // behind the proxy (see PublishAsync). Both are checked, so a trial on 8443 also needs
        // 8444 free.
        foreach (var candidate in new[] { port, port + 1 }.Where(used.Contains))
        {
            problems.Add(PortUsed(candidate));
        }
        return Task.FromResult(problems);
    }

    internal static UpdateProblem PortUsed(int port) =>
        new("port_used", $"The port {port} is used by another program (--port).", false) { Arguments = new[] { port.ToString(System.Globalization.CultureInfo.InvariantCulture) } };

    public async Task<(long? Database, long? Files)> FreeSpaceAsync(CancellationToken cancellationToken) =>
        (await DatabaseDiskAsync(cancellationToken), FreeOf(io.Root));

    private async Task<long?> DatabaseDiskAsync(CancellationToken cancellationToken)
    {
        var connectionString = new Installation(io.Configuration).System.ConnectionString;
        // Free space can only be measured on this machine, so only these three literal host
        // spellings count as local. Any other host, including another alias for this machine,
        // reports null (unknown).
        if (new NpgsqlConnectionStringBuilder(connectionString).Host is not ("localhost" or "127.0.0.1" or "::1"))
        {
            return null;
        }
        try
        {
            await using var connection = new NpgsqlConnection(connectionString);
            await connection.OpenAsync(cancellationToken);
            await using var command = new NpgsqlCommand("SHOW data_directory", connection);
            // The server's data directory is measured only if that path exists here. Otherwise the
            // result is null.
            return (await command.ExecuteScalarAsync(cancellationToken)) is string dataDirectory && Directory.Exists(dataDirectory) ? FreeOf(dataDirectory) : null;
        }
        catch (PostgresException)
        {
            // Only errors reported by the server read as unknown. Other exceptions reach the
            // caller.
            return null;
        }
    }

    /// <summary>Free bytes of the volume <paramref name="path"/> lies on; <c>null</c> when the operating system won't say.</summary>
    private static long? FreeOf(string path)
    {
        var drive = Path.GetPathRoot(Path.GetFullPath(path));
        return drive is { Length: > 0 } ? new DriveInfo(drive).AvailableFreeSpace : null;
    }

    public Task<long> FilesSizeAsync(CancellationToken cancellationToken) => Task.FromResult(Trial.FolderSize(FilesRoot));

    public async Task PrepareAsync(ReleaseSignature.Content release, string package, TrialState state, Action<string> log, CancellationToken cancellationToken)
    {
        // The copies below add and overwrite files but never delete any, so the app and data
        // folders of an earlier trial are removed first to keep stale files out.
        foreach (var removed in new[] { ip.App, ip.Data }.Where(Directory.Exists))
        {
            Directory.Delete(removed, recursive: true);
        }
        CopyFolder(Path.Combine(package, "app"), ip.App);
        File.Copy(Path.Combine(package, "release.sig"), Path.Combine(ip.App, "release.sig"));
        File.Copy(Path.Combine(package, "release.json"), Path.Combine(ip.App, "release.json"));
        // Only the plugins the package does not itself carry, from the installation's plugin folder.
        if (Directory.Exists(io.Files.Plugins))
        {
            // Only folders holding a plugin.json count as plugins. A plugin the package already
            // ships keeps the package's version.
            foreach (var folder in Directory.GetDirectories(io.Files.Plugins).Where(d => File.Exists(Path.Combine(d, "plugin.json")) && !Directory.Exists(Path.Combine(ip.App, "plugins", Path.GetFileName(d)))))
            {
                // A plugin that came with the installed release is left behind, because the new
                // package decides about it. If no installed signature can be read, every remaining
                // plugin is copied.
                if (ReleaseSignature.ReadInstalled(io.Files.App, ir) is { } installed && installed.Files.ContainsKey("app/plugins/" + Path.GetFileName(folder) + "/plugin.json"))
                {
                    continue; // shipped with the installed release
                }
                CopyFolder(folder, Path.Combine(ip.App, "plugins", Path.GetFileName(folder)));
            }
        }
        // The encryption keys: the trial carries a copy in a folder of its own and names it in its settings (below).
        var keysPath = io.Configuration["DataProtection:KeysPath"] is { Length: > 0 } keys ? Path.GetFullPath(keys, io.Files.App) : null;
        var trialKeys = Path.Combine(ip.Data, "keys");
        if (keysPath is not null)
        {
            CopyFolder(keysPath, trialKeys);
        }
        log("  files …");
        // Only a top-level "backups" folder is skipped, matched without regard to case. Deeper
        // folders of that name are copied.
        CopyFolder(FilesRoot, Path.Combine(ip.Data, "files"), skip: "backups");

        // The settings: the production file as a base, the sizing copy of the system database on it, and the trial's
        // address. They land next to the program and vanish with it.
        var productionSettings = Path.Combine(io.Files.App, SettingsName);
        // Without a production settings file, the trial settings are built on an empty base.
        var trialConfiguration = TrialConfiguration.Build(
            File.Exists(productionSettings) ? await File.ReadAllTextAsync(productionSettings, cancellationToken) : "",
            new TrialSettings(state.Version, state.StartedAt, state.ExpiresAt, state.SystemDatabase, new TrialDatabases(new Installation(io.Configuration).System, io.Tools).SystemCopyConnection, state.Port, state.Port + 1, state.Url ?? "", keysPath is null ? null : trialKeys, Path.Combine(ip.Data, "files"), Path.Combine(ip.Data, "logs"), Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(48))));
        var settings = Path.Combine(ip.App, SettingsName);
        await File.WriteAllTextAsync(settings, trialConfiguration.Content, cancellationToken);
        // On other systems the file keeps the permissions it was created with.
        await SecureAsync(settings, cancellationToken);
        // The host also reads configuration from environment variables, which win over the file: the trial refuses to
        // start pointed at anything but its own sizing copy.
        RequireIsolated(state);
    }

    /// <summary>The settings ACL'd to SYSTEM, the administrators and the current user.</summary>
    private async Task SecureAsync(string file, CancellationToken cancellationToken)
    {
        if (OperatingSystem.IsWindows())
        {
            await it.RunAsync("icacls", [file, "/inheritance:r", "/grant:r", "*S-1-5-18:(R)", "*S-1-5-32-544:(F)", Environment.UserDomainName + "\\" + Environment.UserName + ":(F)"], new CommandOptions(true, null, null, null, null), cancellationToken: cancellationToken);
        }
    }

    /// <summary>Resolves the settings the way the host does and names the system database it would talk to.</summary>
    private void RequireIsolated(TrialState state)
    {
        // This must run after the settings are written. The trial folder is loaded as a
        // deployment, so environment variables take part just as they do for the host.
        var resolved = new FilesDeployment(iq with { Root = ip.Folder }, ir, it).Configuration;
        var database = new NpgsqlConnectionStringBuilder(PrileNix.Infrastructure.Installation.SystemDatabase.FromConfiguration(resolved).ConnectionString).Database;
        // Only the database name and Trial:Version are compared. A differing host with the same
        // database name passes.
        if (database != state.SystemDatabase || resolved["Trial:Version"] != state.Version)
        {
            throw new InvalidOperationException($"The settings of the trial name the system database '{database}', not '{state.SystemDatabase}' (environment variables?).");
        }
    }

    public Task<string> MigrateAsync(CancellationToken cancellationToken) => io.HostAsync(ip.App, new[] { "--migrate", "--clean-copies" }, cancellationToken);

    public async Task<bool> StartAsync(TrialState state, Action<string> log, CancellationToken cancellationToken)
    {
        var trialDll = Path.Combine(ip.App, "PrileNix.Api.dll");
        // Returns false when no service is configured, and the trial is then left for the operator
        // to start.
        if (ServiceName is not { } service)
        {
            log($"  without --service the trial is started by hand: dotnet \"{trialDll}\" (in {ip.App}, ASPNETCORE_ENVIRONMENT={iq.Environment}).");
            return false;
        }
        // The sibling service runs the trial's package with the machine's dotnet.
        await it.RunAsync("sc.exe", ["create", service, "binPath=", $"\"{DotNet()}\" \"{trialDll}\"", "start=", "auto", "DisplayName=", "PrileNix (trial)"], cancellationToken: cancellationToken);
        // Restarts after a failure: after 10 s, 30 s and 60 s; the count resets after a day.
        await it.RunAsync("sc.exe", ["failure", service, "reset=", "86400", "actions=", "restart/10000/restart/30000/restart/60000"], new CommandOptions(true, null, null, null, null), cancellationToken: cancellationToken);
        await new ServiceControl(service, it).StartAsync(cancellationToken);
        if (BehindProxy())
        {
            await PublishAsync(state, cancellationToken);
        }
        // Only the public port is opened. The port behind the proxy stays unopened.
        await it.RunAsync("netsh", ["advfirewall", "firewall", "add", "rule", "name=" + FirewallRule, "dir=in", "action=allow", "protocol=TCP", "localport=" + state.Port], new CommandOptions(true, null, null, null, null), cancellationToken: cancellationToken);
        return true;
    }

    /// <summary>The production is served over HTTPS through the proxy while the trial's host speaks plain HTTP.</summary>
    private bool BehindProxy() => File.Exists(Caddyfile) && LocalUrl().StartsWith("http://", StringComparison.Ordinal) && PublicUrl.StartsWith("https", StringComparison.OrdinalIgnoreCase);

    /// <summary>A site of its own for the trial on the production's host name, inside the <see cref="CaddyBegin"/> block.</summary>
    private async Task PublishAsync(TrialState state, CancellationToken cancellationToken)
    {
        var host = new Uri(PublicUrl).Host;
        // With port 8443, the site on the public host name at :8443 forwards to localhost:8444.
        var block = $"{CaddyBegin}\n{host}:{state.Port} {{\n\tencode zstd gzip\n\treverse_proxy localhost:{state.Port + 1}\n}}\n{CaddyEnd}\n";
        var caddyfile = Caddyfile;
        var current = await File.ReadAllTextAsync(Caddyfile, cancellationToken);
        // Any earlier trial block is cut out first, so repeated publishing never duplicates the
        // site. The new block always goes last, after a blank line.
        await File.WriteAllTextAsync(caddyfile, WithoutBlock(current).TrimEnd() + "\n\n" + block, cancellationToken);
        await ReloadProxyAsync(cancellationToken);
    }

    /// <summary>Has the proxy reload its configuration.</summary>
    private Task ReloadProxyAsync(CancellationToken cancellationToken) => it.RunAsync(Path.Combine(CaddyFolder, "caddy.exe"), ["reload", "--config", Caddyfile, "--adapter", "caddyfile"], cancellationToken: cancellationToken);

    /// <summary>The Caddyfile without the trial's block; other additions stay where they are.</summary>
    public static string WithoutBlock(string caddyfile)
    {
        var begin = caddyfile.IndexOf(CaddyBegin, StringComparison.Ordinal);
        var end = caddyfile.IndexOf(CaddyEnd, StringComparison.Ordinal);
        // If a marker is missing or the end comes before the begin, the text is returned
        // unchanged. Text after the block is kept, and trailing whitespace is trimmed to a single
        // newline.
        return begin < 0 || end <= begin ? caddyfile : caddyfile.Remove(begin, end + CaddyEnd.Length - begin).TrimEnd() + "\n";
    }

    /// <summary>Health is asked from the host itself: locally, without the proxy.</summary>
    private string LocalUrl()
    {
        var settings = Path.Combine(ip.App, SettingsName);
        if (!File.Exists(settings))
        {
            return "";
        }
        using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(settings));
        return document.RootElement.GetProperty("Kestrel").GetProperty("Endpoints").EnumerateObject().First().Value.GetProperty("Url").GetString()?.Replace("0.0.0.0", "localhost", StringComparison.Ordinal) ?? "";
    }

    public Task<PrileNix.Updater.Health.State> HealthAsync(TrialState state, CancellationToken cancellationToken) => Health.ReadAsync(LocalUrl(), cancellationToken);

    public async Task RemoveAsync(TrialState state, Action<string> log, CancellationToken cancellationToken)
    {
        if (ServiceName is { } service)
        {
            // The service is stopped before the delete, so it does not linger as marked for
            // deletion while it runs.
            await new ServiceControl(service, it).StopAsync(cancellationToken);
            await it.RunAsync("sc.exe", ["delete", service], new CommandOptions(true, null, null, null, null), cancellationToken: cancellationToken);
        }
        if (File.Exists(Caddyfile))
        {
            var caddyfile = Caddyfile;
            var current = await File.ReadAllTextAsync(Caddyfile, cancellationToken);
            var without = WithoutBlock(current);
            // The file is rewritten and the proxy reloaded only if a trial block was actually
            // there.
            if (without != current)
            {
                await File.WriteAllTextAsync(caddyfile, without, cancellationToken);
                await ReloadProxyAsync(cancellationToken);
            }
        }
        // The rule is matched by name, protocol and port, so this must be the same port it was
        // added with.
        await it.RunAsync("netsh", ["advfirewall", "firewall", "delete", "rule", "name=" + FirewallRule, "protocol=TCP", "localport=" + state.Port], new CommandOptions(true, null, null, null, null), cancellationToken: cancellationToken);
    }

    private static string DotNet()
    {
        var name = OperatingSystem.IsWindows() ? "dotnet.exe" : "dotnet";
        // This is the first dotnet on PATH. If none exists, the bare name is returned.
        return (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(folder => Path.Combine(folder.Trim(), name)).FirstOrDefault(File.Exists) ?? name;
    }

    private static void CopyFolder(string source, string target, string? skip = null)
    {
        // The target is created even when the source is missing, leaving an empty folder.
        Directory.CreateDirectory(target);
        if (!Directory.Exists(source))
        {
            return;
        }
        foreach (var origin in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(source, origin);
            if (skip is not null && relative.StartsWith(skip + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            var destination = Path.Combine(target, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(origin, destination, overwrite: true);
        }
    }
}
