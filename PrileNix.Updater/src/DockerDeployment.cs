/*
 * Runs updates for an installation that runs under Docker Compose from a root folder holding a
 * .env file. PrepareAsync builds the release image over a base image. SwapAsync saves the current
 * deployment files and .env into deploy.previous, moves the signed release folder to
 * release.previous, copies the new package in and writes the new version into .env. RestoreAsync
 * undoes that swap from the same two folders and removes the failed image. Health is read by
 * running curl inside the app container.
 */
using System.Text;
using Microsoft.Extensions.Configuration;
using PrileNix.Contracts.Plugins;
using PrileNix.Licensing;

namespace PrileNix.Updater;

public sealed class DockerDeployment : IDeployment
{
    /// <summary>
    /// Tag of the base image built here from the package's base/Dockerfile when the release names
    /// no base image.
    /// </summary>
    public const string LocalBase = "prilenix-base:local";
    /// <summary>
    /// Folder inside a package whose files SwapAsync copies into Root; SetFile also looks here
    /// before falling back to Root.
    /// </summary>
    public const string PackageSet = "deploy/linux";
    /// <summary>
    /// Folder under Root where SwapAsync keeps the replaced deployment files and .env, which
    /// RestoreAsync copies back.
    /// </summary>
    private const string PreviousSet = "deploy.previous";

    private readonly byte[] _publicKey;
    private readonly DockerCompose _compose;
    private readonly string _env;
    private readonly ICommandRunner _commands;

    public const string MaintenanceFolder = "maintenance";

    /// <summary>
    /// Used when DB_PORT is missing or empty in .env.
    /// </summary>
    public const string DefaultDatabasePort = "15432";

    public DockerDeployment(UpdateOptions options, byte[] publicKey, ICommandRunner commands)
    {
        _publicKey = publicKey;
        _commands = commands;
        Root = Path.GetFullPath(options.Root);
        _compose = new DockerCompose(Root, commands);
        _env = Path.Combine(Root, ".env");
        // Read once here for the connection string. The Env property re-reads the file on every
        // access, so later edits such as PRILENIX_VERSION are seen.
        var env = EnvFile.Read(_env);
        var database = env.GetValueOrDefault("DB_PORT");
        // DB_PORT=5433 gives Port=5433; an empty or absent DB_PORT gives Port=15432.
        var port = database is { Length: > 0 } ? database : DefaultDatabasePort;
        Configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["ConnectionStrings:Default"] = $"Host=127.0.0.1;Port={port};Database=prilenix;Username=prilenix;Password={env.GetValueOrDefault("POSTGRES_PASSWORD")}"
            })
            .Build();
        Tools = new DockerDatabaseTools(_compose);
    }

    public string Root { get; }
    public DockerCompose Compose => _compose;
    public Dictionary<string, string> Env => EnvFile.Read(_env);
    public IConfiguration Configuration { get; }
    public IDatabaseTools Tools { get; }
    public bool Managed => true;
    public string Url
    {
        get
        {
            var url = Env.GetValueOrDefault("PUBLIC_URL");
            return url is { Length: > 0 } ? url : "http://localhost:" + (Env.GetValueOrDefault("HTTP_PORT") ?? "80");
        }
    }

    /// <summary>
    /// Holds a full copy of the installed package, written by SwapAsync.
    /// </summary>
    private string Release => Path.Combine(Root, "release");
    /// <summary>
    /// Holds the release folder that the last swap replaced.
    /// </summary>
    private string Previous => Path.Combine(Root, "release.previous");

    /// <summary>
    /// With PRILENIX_IMAGE=repo/crm and version 2.1.0 this gives "repo/crm:2.1.0"; without it,
    /// "prilenix:2.1.0".
    /// </summary>
    public string ImageOf(string version) => Env.GetValueOrDefault("PRILENIX_IMAGE") is { Length: > 0 } repository
        ? repository + ":" + version
        : "prilenix:" + version;

    /// <summary>
    /// The signed release folder comes first, then PRILENIX_VERSION from .env. With neither, this
    /// throws.
    /// </summary>
    public string InstalledVersion()
        => PrileNix.Licensing.ReleaseSignature.ReadInstalled(Release, _publicKey)?.Release.Version
           ?? (Env.GetValueOrDefault("PRILENIX_VERSION") is { Length: > 0 } version
                ? version
                : throw new InvalidOperationException("No release in " + Release + "."));

    /// <summary>
    /// Checks only release.previous, not deploy.previous.
    /// </summary>
    public bool HasPrevious => Directory.Exists(Previous);

    /// <summary>
    /// Removes the previous image unless it carries the installed version, then deletes both backup
    /// folders. InstalledVersion is only called when a previous version was found.
    /// </summary>
    public async Task DropPreviousAsync(CancellationToken cancellationToken)
    {
        var previous = PreviousVersion();
        if (previous is not null && previous != InstalledVersion())
        {
            await RemoveImageAsync(previous, cancellationToken);
        }
        foreach (var folder in new[] { Previous, Path.Combine(Root, PreviousSet) }.Where(Directory.Exists))
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    public string? PreviousVersion() => ReleaseSignature.ReadInstalled(Previous, _publicKey)?.Release.Version;

    /// <summary>
    /// Plugins ship inside the image here, so none are kept from the installation.
    /// </summary>
    public List<PluginManifest> KeptPlugins(string package) => new();

    public async Task PrepareAsync(PrileNix.Licensing.ReleaseSignature.Content release, string package, Action<string> log, CancellationToken cancellationToken)
    {
        var image = ImageOf(release.Release.Version);
        // The base must exist before the build, because BuildAsync passes it as BASE_IMAGE.
        var @base = await BaseImageAsync(release.Release, package, log, cancellationToken);
        log($"Image {image} over {@base} …");
        await BuildAsync(package, image, @base, cancellationToken);
    }

    /// <summary>
    /// The release's own BaseImage wins. Otherwise LocalBase is reused if "image ls --quiet" prints
    /// an ID, and built only when the output is blank.
    /// </summary>
    private async Task<string> BaseImageAsync(PrileNix.Licensing.ReleaseInfo release, string package, Action<string> log, CancellationToken cancellationToken)
    {
        if (release.BaseImage is { Length: > 0 } baseImage)
        {
            return baseImage;
        }

        if (string.IsNullOrWhiteSpace(await _compose.DockerAsync(new[] { "image", "ls", "--quiet", LocalBase }, null, cancellationToken)))
        {
            log("The release names no base image – building " + LocalBase + " here …");
            // The build context is the folder holding the chosen base/Dockerfile, from the package
            // or from Root.
            await _compose.DockerAsync(new[] { "build", "--tag", LocalBase, "--file", SetFile(package, "base/Dockerfile"), Path.GetDirectoryName(SetFile(package, "base/Dockerfile"))! }, null, cancellationToken);
        }

        return LocalBase;
    }

    /// <summary>
    /// The whole package folder is the build context, and the Dockerfile comes from SetFile.
    /// </summary>
    private async Task<string> BuildAsync(string package, string image, string baseImage, CancellationToken cancellationToken)
        => await _compose.DockerAsync(new[]
        {
            "build", "--tag", image,
            "--build-arg", "BASE_IMAGE=" + baseImage,
            "--file", SetFile(package, "Dockerfile"), package
        }, null, cancellationToken);

    /// <summary>
    /// With package "/tmp/p" and file "Dockerfile", this gives "/tmp/p/deploy/linux/Dockerfile" if
    /// that exists, else Root/Dockerfile.
    /// </summary>
    public string SetFile(string package, string file)
    {
        var packagedFile = Path.Combine(package, PackageSet, file);
        return File.Exists(packagedFile) ? packagedFile : Path.Combine(Root, file);
    }

    public async Task<Health.State?> HealthAsync(CancellationToken cancellationToken) => await HealthOfAsync(_compose, "app", cancellationToken);

    /// <summary>
    /// Port 8080 is the address inside the container. curl -f fails on a non-2xx reply, and an
    /// InvalidOperationException from the run yields null instead of a state.
    /// </summary>
    public static async Task<Health.State?> HealthOfAsync(DockerCompose compose, string service, CancellationToken cancellationToken)
    {
        try
        {
            using var output = new MemoryStream();
            await compose.RunAsync(new[] { "exec", "-T", service, "curl", "-fsS", "--max-time", "5", "http://localhost:8080/health" }, new CommandOptions(Output: output), cancellationToken);
            return Health.Parse(Encoding.UTF8.GetString(output.ToArray()));
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Stops only the app service; the other services keep running.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => _compose.RunAsync(new[] { "stop", "app" }, null, cancellationToken);

    /// <summary>
    /// --no-build starts services from images already built by PrepareAsync.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken) => _compose.RunAsync(new[] { "up", "-d", "--no-build" }, null, cancellationToken);

    /// <summary>
    /// Docker installs show no maintenance page.
    /// </summary>
    public IDisposable? Page(string version, Action<string> log) => null;

    /// <summary>
    /// AllowFailure lets a missing image pass without stopping the caller.
    /// </summary>
    private Task RemoveImageAsync(string version, CancellationToken cancellationToken)
        => _compose.DockerAsync(new[] { "image", "rm", ImageOf(version) }, new CommandOptions(AllowFailure: true), cancellationToken);

    public async Task SwapAsync(PrileNix.Licensing.ReleaseSignature.Content release, string package, Action<string> log, CancellationToken cancellationToken)
    {
        // Clears older backups first. The File.Copy below has no overwrite and would throw if
        // deploy.previous/.env still existed.
        await DropPreviousAsync(cancellationToken);

        var set = Path.Combine(Root, PreviousSet);
        Directory.CreateDirectory(set);
        File.Copy(_env, Path.Combine(set, ".env"));

        var brought = Path.Combine(package, PackageSet);
        // The relative paths of the package's deploy files, plus Caddyfile. Only those already
        // present in Root are backed up.
        var cards = Directory.Exists(brought)
            ? Directory.EnumerateFiles(brought, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(brought, f)).ToList()
            : new List<string>();
        cards.Add("Caddyfile");
        foreach (var file in cards.Where(f => File.Exists(Path.Combine(Root, f))))
        {
            CopyFile(Path.Combine(Root, file), Path.Combine(set, file));
        }

        // HTTPS_MODE=acme gives "Caddyfile.acme"; an empty or absent mode gives "Caddyfile.http".
        var https = "Caddyfile." + (Env.GetValueOrDefault("HTTPS_MODE") is { Length: > 0 } caddy ? caddy : "http");
        // Compared before the new files land, so it tests against the old template. The result is
        // also true when either file is missing.
        var hand = !Same(Path.Combine(Root, "Caddyfile"), Path.Combine(Root, https));

        if (Directory.Exists(Release))
        {
            Directory.Move(Release, Previous);
        }

        Directory.CreateDirectory(Release);
        // The whole package, not just the deploy folder, becomes the new release folder.
        foreach (var file in Directory.EnumerateFiles(package, "*", SearchOption.AllDirectories))
        {
            CopyFile(file, Path.Combine(Release, Path.GetRelativePath(package, file)));
        }

        // Caddyfile is handled below, and .env.example is not copied into Root.
        foreach (var file in cards.Where(f => f != "Caddyfile" && f != ".env.example"))
        {
            CopyFile(Path.Combine(brought, file), Path.Combine(Root, file));
        }

        if (hand)
        {
            log("  Caddyfile was changed by hand – left as it is.");
        }
        else if (File.Exists(Path.Combine(Root, https)))
        {
            CopyFile(Path.Combine(Root, https), Path.Combine(Root, "Caddyfile"));
        }

        // Makes the new version visible to InstalledVersion's .env fallback and to ImageOf
        // callers.
        EnvFile.Set(_env, new Dictionary<string, string?> { ["PRILENIX_VERSION"] = release.Release.Version });

        var maintenance = Path.Combine(Root, MaintenanceFolder);
        // Created only once. A failed chown does not stop the swap, because AllowFailure is set.
        if (!Directory.Exists(maintenance))
        {
            Directory.CreateDirectory(maintenance);
            await _commands.RunAsync("chown", new[] { "1654:1654", maintenance }, new CommandOptions(AllowFailure: true), cancellationToken);
        }
    }

    public Task<string> MigrateAsync(CancellationToken cancellationToken)
        => _compose.RunAsync(new[] { "run", "--rm", "-T", "--no-deps", "app", "--migrate" }, null, cancellationToken);

    /// <summary>
    /// The failed version is read before the swap back, because restoring .env and release changes
    /// what InstalledVersion returns. Both backup folders must exist.
    /// </summary>
    public async Task RestoreAsync(CancellationToken cancellationToken)
    {
        var failed = InstalledVersion();
        var set = Path.Combine(Root, PreviousSet);
        if (!Directory.Exists(Previous) || !Directory.Exists(set))
        {
            throw new InvalidOperationException("There is no previous version in " + Previous + ".");
        }

        if (Directory.Exists(Release))
        {
            Directory.Delete(Release, recursive: true);
        }

        Directory.Move(Previous, Release);
        // Restores the saved deploy files and .env, including the old PRILENIX_VERSION.
        foreach (var file in Directory.EnumerateFiles(set, "*", SearchOption.AllDirectories))
        {
            CopyFile(file, Path.Combine(Root, Path.GetRelativePath(set, file)));
        }

        Directory.Delete(set, recursive: true);

        // If the version changed, the container and image of the failed version are removed.
        // Same-version restores keep them.
        if (failed != InstalledVersion())
        {
            await _compose.RunAsync(new[] { "rm", "--stop", "--force", "app" }, new CommandOptions(AllowFailure: true), cancellationToken);
            await RemoveImageAsync(failed, cancellationToken);
        }
    }

    public ITrialHost TrialHost(TrialPaths paths) => new DockerTrialHost(this, paths);

    /// <summary>
    /// Line endings are normalized so that CRLF against LF does not count as a hand edit. A missing
    /// file makes the result false.
    /// </summary>
    private static bool Same(string first, string second) => File.Exists(first) && File.Exists(second)
        && File.ReadAllText(first).ReplaceLineEndings("\n") == File.ReadAllText(second).ReplaceLineEndings("\n");

    /// <summary>
    /// An existing target is truncated and written in place rather than deleted and recreated.
    /// </summary>
    private static void CopyFile(string source, string target)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        if (File.Exists(target))
        {
            using var from = File.OpenRead(source);
            using var to = new FileStream(target, FileMode.Truncate, FileAccess.Write);
            from.CopyTo(to);
        }
        else
        {
            File.Copy(source, target);
        }
    }
}
