/*
 * Runs a package version beside production on copies of its databases, and later recovers, reports
 * or removes that trial. StartAsync holds the installation lock, refuses or replaces an existing
 * trial, and opens the package. It gathers every problem (update checks, host, leftover databases,
 * disk space, memory) and only continues when none remain. It then writes a Preparing state,
 * prepares the host, copies, migrates, starts and waits for health, and finally writes Running.
 * The state file under Paths is shared by all commands: a Preparing state left behind is what
 * RecoverAsync cleans. CleanUpAsync always removes the host before the databases.
 */
using PrileNix.Contracts.Logs;
using PrileNix.Contracts.Licensing;
using PrileNix.Licensing;

namespace PrileNix.Updater;

/// <summary>
/// A trial runs a package version beside production. It uses copies of the original databases,
/// and the migrations of that version run on the copies.
/// </summary>
public sealed record TrialOptions(
    string Package,
    IReadOnlyCollection<string>? Databases = null,
    int? Port = null,
    int Days = 30,
    bool Replace = false,
    int MinimumMemoryMb = 1024);

/// <summary>
/// Commands return 0 when done or nothing was to do, 1 when something failed after work began, and
/// 2 when the trial was refused before anything changed.
/// </summary>
public sealed class Trial(UpdateOptions options, byte[] publicKey, ICommandRunner? commands = null,
    IDeployment? deployment = null)
{
    /// <remarks>
    /// A trial copies the databases and starts a second host beside production. The disk
    /// space it needs is therefore larger than that of an update in place.
    /// </remarks>
    public const long Reserve = 1024L * 1024 * 1024;

    /// <summary>The way the instance beside production is made.</summary>
    private readonly IDeployment _deployment = deployment ?? Deployments.Open(options, publicKey, commands ?? new CommandRunner());

    /// <summary>
    /// Buffers stamped lines until WriteLog appends them to the trial's log file and clears the
    /// buffer, so no line is appended twice.
    /// </summary>
    private readonly List<string> _log = [];

    /// <summary>
    /// The state file, the package copy and the log all live under Paths.Folder, which a successful
    /// removal deletes as a whole.
    /// </summary>
    public TrialPaths Paths { get; } = new(options.Root);
    private UpdateOptions Options { get; } = options;
    private byte[] PublicKey { get; } = publicKey;

    /// <summary>
    /// Each line goes to the buffer, the console and the watcher, with the same local time stamp on
    /// all three.
    /// </summary>
    public void Log(string line)
    {
        var stamped = $"{DateTime.Now:HH:mm:ss} {line}";
        _log.Add(stamped);
        Console.WriteLine(stamped);
        Options.Watcher?.Line?.Invoke(stamped);
    }

    /// <summary>
    /// Reports the phase name (check, prepare, copy, migrate, start, remove) to the watcher;
    /// without one it does nothing.
    /// </summary>
    private void Step(string step) => Options.Watcher?.Step?.Invoke(step);

    public async Task<int> StartAsync(TrialOptions trial, CancellationToken cancellationToken)
    {
        // Only one command of the updater works on the deployment at a time.
        using var serial = InstallationLock.Take(_deployment.Root);
        Step("check");
        var existing = TrialState.Read(Paths);
        // A Failed trial does not block a new start; its state is simply overwritten when the new
        // state is written.
        if (existing is not null && existing.Status != TrialStatus.Failed)
        {
            if (!trial.Replace)
            {
                Log($"There is a trial of {existing.Version} ({existing.Status}) – remove it first, or pass --replace true.");
                return 2;
            }

            // RemoveStateAsync does not take the lock, which this method already holds; a non-zero
            // result means cleanup failed and the old trial folder stays.
            if (await RemoveStateAsync(cancellationToken, false) != 0) return 2;
        }

        // When temporary is true the package folder belongs to this call and the outer finally
        // deletes it, whatever the outcome.
        var (package, release, temporary) = Updater.OpenPackage(trial.Package, PublicKey, Options.WorkFolder);
        try
        {
            var installation = new Installation(_deployment.Configuration);
            var databases = new TrialDatabases(installation.System, _deployment.Tools);
            var host = _deployment.TrialHost(Paths);
            // Stays null until every check has passed, so the catch below knows whether anything
            // was made that must be taken away.
            TrialState? state = null;
            try
            {
                var version = release.Release.Version;
                Log($"Package {version} ({release.Release.Channel}, {release.Release.ReleasedAt:yyyy-MM-dd}) – signature OK.");

                // The checks of the update and those of the trial run before anything changes.
                var problems = UpdateCheck.Check(_deployment.InstalledVersion(), release.Release,
                        await installation.LicenseAsync(cancellationToken),
                        _deployment.KeptPlugins(package))
                    .Where(p => !p.Forcible || !Options.ForceChannel)
                    .ToList();

                // Forcible problems were dropped just above when ForceChannel is set; non-forcible
                // ones stay in every case.
                var plan = await databases.PlanAsync(trial.Databases, cancellationToken);
                var port = trial.Port ?? host.DefaultPort;
                problems.AddRange(await host.ProblemsAsync(port, cancellationToken));
                // A database with a planned trial name already existing blocks the start, for
                // example one left by a trial cut off before cleanup.
                problems.AddRange((await databases.ExistingAsync(plan, cancellationToken))
                    .Select(name => new UpdateProblem("database_exists",
                        $"The database {name} is there already (an interrupted trial? – remove it: tfc-update trial remove).", false)
                    { Arguments = [name] }));
                problems.AddRange(await SpaceAsync(databases, plan, host, trial, package, cancellationToken));
                if (problems.Count > 0)
                {
                    problems.ForEach(p => Log("  ✗ " + p.Message));
                    Log("The trial was not started.");
                    Options.Watcher?.Problems?.Invoke(problems);
                    return 2;
                }

                // The package hash is empty when trial.Package is not a file; the expiry is the
                // start time plus Days, so the default gives 30 days.
                state = new TrialState(version, File.Exists(trial.Package) ? TrialPaths.Hash(trial.Package) : "",
                    TrialStatus.Preparing, DateTimeOffset.Now, DateTimeOffset.Now.AddDays(trial.Days), databases.SystemCopy, plan)
                {
                    Port = port,
                    Url = host.UrlOf(port)
                };
                // Written before anything is made, so a run cut off from here on leaves a
                // Preparing state for RecoverAsync to find.
                state.Write(Paths);

                // The trial keeps a copy of the package it was started from.
                if (File.Exists(trial.Package)) File.Copy(trial.Package, Paths.Package, overwrite: true);
                await installation.LogAsync(SystemLogLevel.Information, SystemLogKind.Update,
                    "Log.updater.trial_started", "Trial of " + version + " started", [version]);

                Step("prepare");
                Log("The new version beside production …");
                await host.PrepareAsync(release, package, state, Log, cancellationToken);

                Step("copy");
                // The count is one more than the plan; the state holds SystemCopy beside the plan.
                Log($"Copies of {plan.Count + 1} database(s) …");
                var watch = System.Diagnostics.Stopwatch.StartNew();
                await databases.CopyAsync(plan, version, Log, cancellationToken);
                // Timings are rounded to one decimal, so 12.34 s is stored as 12.3.
                state = state with { CopySeconds = Math.Round(watch.Elapsed.TotalSeconds, 1) };

                Step("migrate");
                Log("Migrations and cleaning of the copies …");
                watch.Restart();
                await host.MigrateAsync(cancellationToken);
                state = state with { MigrateSeconds = Math.Round(watch.Elapsed.TotalSeconds, 1) };

                Step("start");
                Log("Starting the trial …");
                // When the host reports false, the health wait is skipped and the trial is still
                // marked Running below.
                if (await host.StartAsync(state, Log, cancellationToken))
                {
                    // WaitForAsync yields null on timeout; the thrown exception lands in the catch
                    // below, which removes the trial.
                    var health = await Deployments.WaitForAsync(ct => host.HealthAsync(state, ct), version,
                        TimeSpan.FromSeconds(Options.HealthSeconds), cancellationToken)
                        ?? throw new InvalidOperationException(
                            $"The trial did not answer as healthy {version} within {Options.HealthSeconds} s.");
                    Log($"  healthy: {health.Version}, {health.Plugins} plugin(s)" +
                        (health.Failed.Count > 0 ? ", failed: " + string.Join(", ", health.Failed) : "") + ".");
                }

                state = state with { Status = TrialStatus.Running };
                state.Write(Paths);
                Log($"The trial of {version} is at {state.Url} until {state.ExpiresAt:yyyy-MM-dd}; copies {state.CopySeconds} s, migrations {state.MigrateSeconds} s.");
                return 0;
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                // Any exception except a cancellation the caller asked for reaches here; such a
                // cancellation passes by, leaving the Preparing state for RecoverAsync.
                Log("✗ " + ex.Message);
                if (state is not null)
                {
                    // Whatever was made is taken away: the production databases and files were not touched.
                    await CleanUpAsync(state, databases, host);
                    // The Failed state is kept with its error so Status can show it, while a later
                    // start is not blocked by it.
                    File.Delete(Paths.Package);
                    (state with { Status = TrialStatus.Failed, Error = ex.Message }).Write(Paths);
                    await installation.LogAsync(SystemLogLevel.Error, SystemLogKind.Update,
                        "Log.updater.trial_failed", "Trial of " + state.Version + " failed: " + ex.Message,
                        [state.Version, ex.Message]);
                }
                return 1;
            }
            finally
            {
                // Runs on success, failure and cancellation, so the file log gets this command's
                // lines in each case.
                WriteLog();
            }
        }
        finally
        {
            if (temporary) Directory.Delete(package, recursive: true);
        }
    }

    /// <summary>
    /// Handles a trial that an interrupted command left in the <see cref="TrialStatus.Preparing"/> state.
    /// Such a trial is unusable, so this removes what it made and marks it as <see cref="TrialStatus.Failed"/>.
    /// Any other trial is left as it is.
    /// </summary>
    public async Task<bool> RecoverAsync(CancellationToken cancellationToken)
    {
        using var serial = InstallationLock.Take(_deployment.Root);
        var state = TrialState.Read(Paths);
        // Returns false when there is no state or its status is anything but Preparing.
        if (state is not { Status: TrialStatus.Preparing }) return false;

        Log($"The trial of {state.Version} was cut off while it was being made.");
        var installation = new Installation(_deployment.Configuration);
        // Without keepWhenRunning, the databases are dropped even if removing the application
        // failed.
        await CleanUpAsync(state, new TrialDatabases(installation.System, _deployment.Tools), _deployment.TrialHost(Paths));
        File.Delete(Paths.Package);
        (state with { Status = TrialStatus.Failed, Error = "It was cut off (the computer or the updater stopped)." }).Write(Paths);
        await installation.LogAsync(SystemLogLevel.Warning, SystemLogKind.Update,
            "Log.updater.trial_failed", "Trial of " + state.Version + " was cut off", [state.Version, "cut off"]);
        WriteLog();
        return true;
    }

    /// <summary>Prints the state of the last trial.</summary>
    public int Status()
    {
        // Reads the state without taking the installation lock.
        var state = TrialState.Read(Paths);
        if (state is null)
        {
            Console.WriteLine("There is no trial.");
            return 0;
        }

        Console.WriteLine($"Trial of {state.Version}: {state.Status}, started {state.StartedAt:yyyy-MM-dd HH:mm}, until {state.ExpiresAt:yyyy-MM-dd}.");
        Console.WriteLine("  address:   " + state.Url);
        Console.WriteLine("  databases: " + string.Join(", ", state.Databases.Select(d => d.Key)));
        Console.WriteLine($"  copies {state.CopySeconds} s, migrations {state.MigrateSeconds} s");
        if (state.Error is not null) Console.WriteLine("  error:     " + state.Error);
        return 0;
    }

    /// <summary>The command-line entry: the deletion under the updater's lock.</summary>
    public async Task<int> RemoveAsync(CancellationToken cancellationToken, bool onlyExpired = false)
    {
        using var serial = InstallationLock.Take(_deployment.Root);
        return await RemoveStateAsync(cancellationToken, onlyExpired);
    }

    private async Task<int> RemoveStateAsync(CancellationToken cancellationToken, bool onlyExpired)
    {
        var state = TrialState.Read(Paths);
        if (state is null)
        {
            Log("There is no trial.");
            return 0;
        }

        // With onlyExpired, a trial whose expiry is still ahead is left untouched and the command
        // counts as done.
        if (onlyExpired && state.ExpiresAt > DateTimeOffset.Now)
        {
            Log($"The trial of {state.Version} lasts until {state.ExpiresAt:yyyy-MM-dd}.");
            return 0;
        }

        var installation = new Installation(_deployment.Configuration);
        // With keepWhenRunning, a failed host removal stops before the databases are dropped.
        var failed = await CleanUpAsync(state, new TrialDatabases(installation.System, _deployment.Tools),
            _deployment.TrialHost(Paths), keepWhenRunning: true);
        if (failed > 0)
        {
            WriteLog();
            return 1; // The trial folder stays, so the removal can be run again.
        }
        Directory.Delete(Paths.Folder, recursive: true);
        Log("The trial of " + state.Version + " was removed.");
        await installation.LogAsync(SystemLogLevel.Information, SystemLogKind.Update,
            "Log.updater.trial_removed", "Trial of " + state.Version + " removed", [state.Version]);
        return 0;
    }

    /// <returns>The number of the items that could not be removed.</returns>
    private async Task<int> CleanUpAsync(TrialState state, TrialDatabases databases, ITrialHost host,
        bool keepWhenRunning = false)
    {
        Step("remove");
        Log("Removing what the trial made …");
        var failures = 0;

        // Failures are counted and logged instead of thrown, so the second step is still tried
        // after the first fails.
        async Task AttemptAsync(string what, Func<Task> action)
        {
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                failures++;
                Log($"✗ {what}: {ex.Message}");
            }
        }

        // CancellationToken.None keeps a cancelled caller from cutting the cleanup short.
        await AttemptAsync("the application of the trial", () => host.RemoveAsync(state, Log, CancellationToken.None));

        // If the application could not be switched off, its databases are not dropped either:
        // it may still be connected to them.
        if (failures > 0 && keepWhenRunning)
        {
            Log("The trial stays as it is.");
            return failures;
        }

        // Reached after a failed host removal only when keepWhenRunning is false.
        await AttemptAsync("the databases of the trial", () => databases.DropAsync(state.Databases, CancellationToken.None));
        return failures;
    }

    private async Task<List<UpdateProblem>> SpaceAsync(TrialDatabases databases, IReadOnlyList<TrialDatabase> plan,
        ITrialHost host, TrialOptions trial, string package, CancellationToken cancellationToken)
    {
        var problems = new List<UpdateProblem>();
        var databaseBytes = await databases.SizeAsync(plan, cancellationToken);
        // Files count the host's files, the opened package folder and, when it is a file, the
        // package itself, which the trial keeps a copy of.
        var fileBytes = await host.FilesSizeAsync(cancellationToken) + FolderSize(package)
            + (File.Exists(trial.Package) ? new FileInfo(trial.Package).Length : 0);
        var (freeDatabases, freeFiles) = await host.FreeSpaceAsync(cancellationToken);

        Log($"The copies need about {Megabytes(databaseBytes)} of databases and {Megabytes(fileBytes)} of files.");
        // The fixed Reserve of 1 GiB is added to what is needed, so a trial never plans to fill a
        // disk.
        var missing = SpaceCheck.Missing(databaseBytes, fileBytes, freeDatabases, freeFiles, Reserve);
        if (missing is not null) problems.Add(missing);

        // When free memory is unknown the check is skipped; the default 1024 MB is compared as
        // 1,073,741,824 bytes.
        if (Memory.Available() is { } free && free < trial.MinimumMemoryMb * 1024L * 1024L)
            problems.Add(new UpdateProblem("memory",
                $"Only {Megabytes(free)} of memory is free, a second application needs {trial.MinimumMemoryMb} MB (--min-memory).", false)
            { Arguments = [Megabytes(free), $"{trial.MinimumMemoryMb} MB"] });
        return problems;
    }

    /// <summary>
    /// Whole megabytes by integer division, never less than 1: 0 bytes reads "1 MB", 5,500,000
    /// bytes reads "5 MB".
    /// </summary>
    public static string Megabytes(long bytes) => $"{Math.Max(1, bytes / 1024 / 1024)} MB";

    /// <summary>
    /// Sums every file in all subfolders; a folder that does not exist counts as 0.
    /// </summary>
    public static long FolderSize(string folder) => !Directory.Exists(folder)
        ? 0 : new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);

    private void WriteLog()
    {
        // Created first because a removal may have deleted the whole folder.
        Directory.CreateDirectory(Paths.Folder);
        File.AppendAllLines(Paths.Log, _log);
        _log.Clear();
    }
}

/// <summary>
/// Equal free values for both are taken as one shared disk: both needs and one reserve must fit
/// together. With 2 GB of databases, 1 GB of files, 1 GB reserve and 3.5 GB free on both, 4 GB is
/// needed and "space" is returned. Otherwise each disk needs its own amount plus the reserve, an
/// unknown free value skips its check, and only the first problem found is returned, databases
/// before files.
/// </summary>
public static class SpaceCheck
{
    /// <summary>A clear, explaining problem when the databases and the files are not in enough free disk space, otherwise <c>null</c>.</summary>
    public static UpdateProblem? Missing(long databases, long files, long? freeDatabases, long? freeFiles, long reserve)
    {
        if (freeDatabases is { } onData && freeFiles is { } onFiles && onData == onFiles)
            return databases + files + reserve <= onData ? null
                : Problem("space", databases + files + reserve, onData, "the disk of the databases and files");
        if (freeDatabases is { } d && databases + reserve > d) return Problem("space_databases", databases + reserve, d, "the disk of the databases");
        if (freeFiles is { } f && files + reserve > f) return Problem("space_files", files + reserve, f, "the disk of the installation");
        return null;
    }

    /// <summary>
    /// Both amounts are also given as arguments, formatted the same way as in the message.
    /// </summary>
    private static UpdateProblem Problem(string code, long need, long free, string where) =>
        new(code, $"{Trial.Megabytes(need)} is needed on {where}, {Trial.Megabytes(free)} is free.", false)
        { Arguments = [Trial.Megabytes(need), Trial.Megabytes(free)] };
}
