/*
 * Runs the trial copy of a release as extra Docker Compose services next to the installed ones,
 * with its own Caddy proxy in front. The compose project is the deployment's, widened by
 * WithTrial, and the trial's settings travel through trial/trial.env and a Caddyfile written into
 * the trial folder. Checks, preparation, migration, start, health and removal each run compose or
 * docker commands in turn, and the env file on disk marks whether a trial install exists to
 * remove.
 */
using System.Net.NetworkInformation;
using System.Text.Json;
using PrileNix.Licensing;

namespace PrileNix.Updater;

/// <summary>
/// The installation kept on the trial ports: the trial services of the compose
/// project, behind a Caddy of their own.
/// </summary>
public sealed class DockerTrialHost(DockerDeployment deployment, TrialPaths paths) : ITrialHost
{
    private readonly DockerCompose _compose = deployment.Compose.WithTrial();

    /// <summary>
    /// An HTTPS_MODE that is missing or empty counts as "http", so a plain install gets the
    /// plain-HTTP port and URL.
    /// </summary>
    private string Mode => deployment.Env.GetValueOrDefault("HTTPS_MODE") is { Length: > 0 } mode ? mode : "http";

    public int DefaultPort => Mode == "http" ? 8081 : 8443;

    /// <summary>
    /// In HTTP mode the URL names this machine, since no domain is needed; any other mode uses
    /// DOMAIN, so the certificate matches.
    /// </summary>
    public string UrlOf(int port) => Mode == "http"
        ? $"http://{Environment.MachineName}:{port}"
        : $"https://{deployment.Env.GetValueOrDefault("DOMAIN")}:{port}";

    public async Task<List<UpdateProblem>> ProblemsAsync(int port, CancellationToken cancellationToken)
    {
        // The port counts as taken only if some process already listens on it over TCP here.
        List<UpdateProblem> problems = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties()
                                        .GetActiveTcpListeners().Any(e => e.Port == port)
            ? [FilesTrialHost.PortUsed(port)]
            : [];
        try
        {
            // The check that matters is that docker works at all.
            await deployment.Compose.DockerAsync(["compose", "version"], cancellationToken: cancellationToken);
        }
        catch (InvalidOperationException ex)
        {
            // A docker that fails to run is reported with its message instead of thrown, so it is
            // listed beside any port problem.
            problems.Add(new UpdateProblem("docker_missing", $"Docker with the compose plugin is needed: {ex.Message}", false)
                             { Arguments = [ex.Message] });
        }
        return problems;
    }

    public async Task<(long?, long?)> FreeSpaceAsync(CancellationToken cancellationToken)
    {
        // Space is measured inside the db container on the PostgreSQL data folder, where the
        // copied databases are stored.
        string output = await deployment.Compose.RunAsync(["exec", "-T", "db", "df", "-Pk", "/var/lib/postgresql/data"],
                                                           new CommandOptions(true, null, null, null, null),
                                                           cancellationToken);
        long? bytes = ParseDf(output);
        // One df figure fills both values of the pair.
        return (bytes, bytes);
    }

    /// <summary>
    /// Parses <c>df -Pk</c>, which prints one line per filesystem even when
    /// the device name is long.
    /// </summary>
    public static long? ParseDf(string output)
    {
        // Only the last non-empty line is read, which skips the df header; when the output is
        // empty the array is empty and the result is null.
        string[] last = output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                              .LastOrDefault()?
                              .Split(' ', StringSplitOptions.RemoveEmptyEntries) ?? [];
        // Field 3 is the available column in kilobytes. For "overlay 100 40 60 40%
        // /var/lib/postgresql/data" this gives 60 * 1024 = 61440 bytes. NumberStyles.None rejects
        // signs, so a short line or an odd value gives null.
        return last.Length >= 6 && long.TryParse(last[3], System.Globalization.NumberStyles.None,
                                                 System.Globalization.CultureInfo.InvariantCulture, out long kb)
            ? kb * 1024L
            : null;
    }

    /// <summary>
    /// The size of the files volume, without its backups.
    /// </summary>
    public async Task<long> FilesSizeAsync(CancellationToken cancellationToken)
    {
        // du prints the size in kilobytes, then a tab and the path.
        string output = await deployment.Compose.RunAsync(["exec", "-T", "app", "du", "-sk", "--exclude=backups", "/data"],
                                                           new CommandOptions(true, null, null, null, null),
                                                           cancellationToken);
        // For "2048\t/data" this gives 2048 * 1024 = 2097152 bytes; output that does not parse
        // counts as 0.
        return long.TryParse(output.Split(['\t', ' '])[0], System.Globalization.NumberStyles.None,
                             System.Globalization.CultureInfo.InvariantCulture, out long kb) ? kb * 1024L : 0;
    }

    #region Preparation

    public async Task PrepareAsync(ReleaseSignature.Content release, string package, TrialState state,
                                   Action<string> log, CancellationToken cancellationToken)
    {
        // The trial compose file comes from the new package and overwrites any earlier one.
        File.Copy(deployment.SetFile(package, "docker-compose.trial.yml"),
                  Path.Combine(deployment.Root, "docker-compose.trial.yml"), true);
        // Times are written in round-trip "O" format, and a missing URL is written as an empty
        // value.
        EnvFile.Set(Path.Combine(deployment.Root, "trial/trial.env"), new Dictionary<string, string>
        {
            ["TRIAL_VERSION"] = state.Version,
            ["TRIAL_SYSTEM_DATABASE"] = state.SystemDatabase,
            ["TRIAL_PORT"] = state.Port.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["TRIAL_URL"] = state.Url ?? "",
            ["TRIAL_COPIED_AT"] = state.StartedAt.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            ["TRIAL_UNTIL"] = state.ExpiresAt.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
        });
        // The Caddyfile is written before the package is prepared, so it is in place when the
        // proxy starts.
        await File.WriteAllTextAsync(Path.Combine(paths.Folder, "Caddyfile"),
                                     Caddyfile(Mode, state.Port), cancellationToken);

        await deployment.PrepareAsync(release, package, log, cancellationToken);

        log("  keys and files …");
        // trial-copy runs last as a one-off container without its dependencies, after the files
        // above exist.
        await _compose.RunAsync(["run", "--rm", "-T", "--no-deps", "trial-copy"], cancellationToken: cancellationToken);
    }

    public static string Caddyfile(string mode, int port)
    {
        string tlsConfig = mode switch
        {
            "certificate" => "\ttls {$CERT_FILE:/certs/cert.pem} {$KEY_FILE:/certs/key.pem}\n",
            "letsencrypt" => "\ttls {$ACME_EMAIL}\n",
            _ => "",
        };
        // With mode "http" and port 8081 the site is ":8081" with no tls line. Other modes use
        // "{$DOMAIN}:8443"-style sites, and a mode with no match gets no tls line.
        string site = mode == "http" ? $":{port}" : "{$DOMAIN}:" + port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Automatic redirects are turned off globally, and all traffic goes to the trial service
        // on port 8080.
        return "{\n\tauto_https disable_redirects\n}\n"
             + $"{site} {{\n{tlsConfig}\tencode zstd gzip\n\treverse_proxy trial:8080\n}}\n";
    }

    #endregion

    #region Data migration

    /// <summary>
    /// Runs the trial image once with --migrate and --clean-copies, and returns what the command
    /// printed.
    /// </summary>
    public Task<string> MigrateAsync(CancellationToken cancellationToken) =>
        _compose.RunAsync(["run", "--rm", "-T", "--no-deps", "trial", "--migrate", "--clean-copies"],
                          cancellationToken: cancellationToken);

    #endregion

    #region Containers

    public async Task<bool> StartAsync(TrialState state, Action<string> log, CancellationToken cancellationToken)
    {
        // Only the trial app and its proxy are started, from images already present, without
        // touching their dependencies.
        await _compose.RunAsync(["up", "-d", "--no-build", "--no-deps", "trial", "trial-proxy"],
                                cancellationToken: cancellationToken);
        // The result is true whenever the compose call does not throw; readiness is left to
        // HealthAsync.
        return true;
    }

    public Task<Health.State> HealthAsync(TrialState state, CancellationToken cancellationToken) =>
        DockerDeployment.HealthOfAsync(_compose, "trial", cancellationToken);

    public async Task RemoveAsync(TrialState state, Action<string> log, CancellationToken cancellationToken)
    {
        // Without both files nothing of the trial was set up, so there is nothing to remove.
        if (!File.Exists(Path.Combine(deployment.Root, "trial/trial.env"))
            || !File.Exists(Path.Combine(deployment.Root, "docker-compose.trial.yml")))
            return;

        await _compose.RunAsync(["rm", "--stop", "--force", "trial", "trial-proxy", "trial-copy"],
                                cancellationToken: cancellationToken);
        foreach (string name in new[] { "trial-data", "trial-caddy-config" })
        {
            // A volume that VolumeAsync cannot resolve is skipped.
            string? volume = await _compose.VolumeAsync(name, cancellationToken);
            if (volume is not null)
                await _compose.DockerAsync(["volume", "rm", "--force", volume], cancellationToken: cancellationToken);
        }
        // The image is kept when the installed version is the same, because the main install still
        // uses it.
        if (deployment.InstalledVersion() != state.Version)
            await _compose.DockerAsync(["image", "rm", deployment.ImageOf(state.Version)],
                                       new CommandOptions(true, null, null, null, null),
                                       cancellationToken);
        // The env file is deleted last, so if an earlier step throws, the guard above lets a later
        // call run the removal again.
        File.Delete(Path.Combine(deployment.Root, "trial/trial.env"));
    }

    #endregion
}
