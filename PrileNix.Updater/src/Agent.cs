/*
 * Runs a polling loop over an exchange directory. Each tick takes at most one request file,
 * deletes it, and carries it out: checking an uploaded package, starting a trial, promoting a
 * running trial to production, or discarding a trial or package. On idle ticks it checks trial
 * expiry at most once an hour instead. Job status, step, log lines and problems live in memory
 * behind one lock and are written as a state snapshot every two seconds while work runs and after
 * each tick. StartAsync must run first to create the folders, restore the previous state and retry
 * recovery. The loop ends on cancellation or when the program file on disk changes.
 */
using System.IO.Compression;
using System.Reflection;
using PrileNix.Contracts.Logs;
using PrileNix.Contracts.Updates;
using PrileNix.Infrastructure.Installation;
using PrileNix.Licensing;

namespace PrileNix.Updater;

// The control agent. Requests come in as files through one exchange directory, and the agent
// writes what happens into a state file there.
public sealed class Agent(UpdateOptions options, byte[] publicKey, ICommandRunner? commands = null, Func<IDeployment>? open = null, TimeProvider? clock = null)
{
    /// <summary>
    /// Only the newest 300 log lines are kept; Line drops the oldest ones beyond that.
    /// </summary>
    private const int LogLines = 300;
    /// <summary>
    /// Recovery at start is tried up to 12 times with 15 seconds between attempts, so about 165
    /// seconds of waiting (11 pauses) before it gives up.
    /// </summary>
    private const int RecoveryAttempts = 12;
    /// <summary>
    /// 8L &lt;&lt; 30 is 8 GiB, compared with the sum of the uncompressed entry lengths the zip
    /// declares.
    /// </summary>
    private const long MaxUnpacked = 8L << 30; // archive bomb brake

    private readonly ICommandRunner _commands = commands ?? new CommandRunner();
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    private readonly Lock _lock = new();
    private readonly List<string> _log = [];
    /// <summary>
    /// Taken once at construction; MustRestart compares it with a fresh reading of the file.
    /// </summary>
    private readonly string _program = ProgramMark();
    private UpdatePackageDto? _package;
    private UpdateJobDto? _job;
    /// <summary>
    /// Starts at the default value, so the first idle tick checks expiry at once, because Now minus
    /// that value is far over an hour.
    /// </summary>
    private DateTimeOffset _expiryChecked;
    private string? _installed;
    private UpdateTrialDto? _trial;
    private int _trialPort;

    public UpdateExchange Exchange { get; } = new(Path.Combine(options.Root, "agent"));

    // Has the program file changed since this one was started?
    public bool MustRestart => ProgramMark() != _program;

    /// <summary>
    /// A version such as "1.2.3+abc" becomes "1.2.3"; without the attribute it is "0.0.0".
    /// </summary>
    public static string Version =>
        Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            .Split('+')[0] ?? "0.0.0";

    /// <summary>
    /// The agent's private copy of the uploaded package. Whether it still exists at start decides
    /// if the stored package details are kept.
    /// </summary>
    private string Package => Path.Combine(Exchange.Work, "package.zip");
    private DateTimeOffset Now => _clock.GetUtcNow();

    public async Task RunAsync(CancellationToken stop)
    {
        await StartAsync();
        while (!stop.IsCancellationRequested && !MustRestart)
        {
            // The tick is started without awaiting it, so this loop can keep writing state every
            // two seconds. A stop request does not interrupt a running tick; the tick finishes
            // first.
            var work = TickAsync();
            // The state is a rough thing, but it has to be something the observer sees even on a
            // long operation – trials and copies take minutes.
            while (await Task.WhenAny(work, Task.Delay(TimeSpan.FromSeconds(2), CancellationToken.None)) != work)
                WriteState();
            await work;

            try
            {
                // Only this pause is cancellable. Cancelling it breaks the loop and goes to the
                // final state write.
                await Task.Delay(TimeSpan.FromSeconds(2), stop);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        WriteState();
    }

    public async Task StartAsync()
    {
        foreach (var folder in (string[]) [Exchange.Inbox, Exchange.Outbox, Exchange.Work])
            Directory.CreateDirectory(folder);

        SelfUpdate.CleanUp(options.Root);

        // The update folders left behind by earlier runs are removed at the start.
        foreach (var folder in Directory.EnumerateDirectories(Exchange.Work, "tfc-update-*").ToList())
            Directory.Delete(folder, true);

        var loaded = Exchange.ReadState();
        if (loaded is not null)
        {
            // Package details are restored only if package.zip still exists; otherwise the package
            // has to be checked again before a trial.
            _package = File.Exists(Package) ? loaded.Package : null;
            // A job still Running after a restart belonged to a process that is gone, so it is
            // marked Interrupted rather than left running forever.
            _job = loaded.Job is { Status: UpdateJobStatus.Running } stale
                ? stale with { Status = UpdateJobStatus.Interrupted, FinishedAt = Now }
                : loaded.Job;
            // The previous job's log is restored so the observer still sees it after a restart.
            _log.AddRange(_job?.Log ?? []);
        }

        // Written before recovery, so an Interrupted status is visible even while recovery runs or
        // retries.
        WriteState();

        for (var attempt = 1;; attempt++)
        {
            try
            {
                // The updater is recovered first, then the trial; the loop ends only when both
                // calls return without throwing.
                await Updater.RecoverAsync(
                    options.Root, Open, options, Line, CancellationToken.None);
                await NewTrial().RecoverAsync(CancellationToken.None);
                break;
            }
            catch (Exception exception)
            {
                Line("✗ " + exception.Message);
                if (attempt >= RecoveryAttempts)
                {
                    // The error is attached only to a job already marked Interrupted; any other
                    // job stays unchanged, and Change does nothing when there is no job.
                    Change(j => j.Status != UpdateJobStatus.Interrupted ? j : j with { Error = exception.Message });
                    break;
                }
                WriteState();
                await Task.Delay(TimeSpan.FromSeconds(15), _clock);
            }
        }

        Refresh();
        WriteState();
    }

    // A Request is taken out of the Inbox, even if it gets ruled out – otherwise it waits forever.
    public async Task TickAsync()
    {
        try
        {
            // At most one request is handled per tick, and expiry is checked only on ticks without
            // a request.
            if (Take() is { } request)
                await CarryOutAsync(request);
            else if (Now - _expiryChecked > TimeSpan.FromHours(1))
            {
                _expiryChecked = Now;
                await ExpireAsync();
            }
        }
        catch (Exception exception)
        {
            Line("✗ " + exception.Message);
        }

        Refresh();
        WriteState();
    }

    private UpdateRequest? Take()
    {
        if (!File.Exists(Exchange.RequestFile))
            return null;

        var request = Exchange.ReadRequest();
        // An old request that is still there is ruled out.
        File.Delete(Exchange.RequestFile);
        // Duration makes the age absolute, so a request dated too far in the future is ruled out
        // just like one that is too old.
        return request is not null && (Now - request.RequestedAt).Duration() < UpdateExchange.RequestLifetime
            ? request
            : null;
    }

    private async Task CarryOutAsync(UpdateRequest request)
    {
        // RequestedBy is kept only if it is 1 to 100 characters long; null, empty or longer values
        // become "operator".
        var requestedBy = request.RequestedBy?.Length is > 0 and <= 100 ? request.RequestedBy : "operator";
        using (_lock.EnterScope())
        {
            // The new job replaces the previous one, and the log is cleared under the same lock,
            // so WriteState never combines the new job with the old log.
            _log.Clear();
            _job = new UpdateJobDto(request.Id, request.Action, requestedBy, Now)
            {
                Status = UpdateJobStatus.Running,
                Version = VersionOf(request.Action),
            };
        }

        WriteState();
        Line($"{request.Action} ({requestedBy})");

        try
        {
            // Check returns a status directly. Trial start, update and trial discard return exit
            // codes that Ended maps to a status.
            var status = request.Action switch
            {
                UpdateAction.Check => await CheckAsync(),
                UpdateAction.StartTrial => Ended(await StartTrialAsync(request)),
                UpdateAction.UpdateProduction => Ended(await UpdateAsync(request)),
                UpdateAction.Discard => Ended(await NewTrial().RemoveAsync(CancellationToken.None, false)),
                UpdateAction.DiscardPackage => Discard(),
                _ => throw new InvalidOperationException("Unknown request."),
            };
            Change(j => j with { Status = status, FinishedAt = Now });
        }
        catch (Exception exception)
        {
            // A signature failure is reported with its reason. Signature and data errors also
            // replace the job's problems with a single "not_signed" problem.
            var reason = exception is SignatureException ex
                ? "The package is not a valid signed release (" + ex.Reason + ")."
                : exception.Message;
            Line("✗ " + reason);
            Change(j => j with
            {
                Status = UpdateJobStatus.Failed,
                FinishedAt = Now,
                Error = reason,
                // When checking a package the failure is the package's failure.
                Problems = exception is SignatureException or InvalidDataException
                    ? [new UpdateProblemDto("not_signed", reason, [])]
                    : j.Problems,
            });
        }
    }

    /// <summary>
    /// Exit code 0 means success and 2 means problems were found; 1 or any other code is a failure.
    /// </summary>
    private UpdateJobStatus Ended(int exit) => exit switch
    {
        0 => UpdateJobStatus.Succeeded,
        2 => UpdateJobStatus.Problems,
        _ => UpdateJobStatus.Failed,
    };

    /// <summary>
    /// Check has no version yet. Trial start and package discard use the checked package's version.
    /// Update and trial discard read the version from the trial state on disk.
    /// </summary>
    private string? VersionOf(UpdateAction action) => action switch
    {
        UpdateAction.Check => null,
        UpdateAction.StartTrial or UpdateAction.DiscardPackage => _package?.Version,
        _ => TrialState.Read(new TrialPaths(options.Root))?.Version,
    };

    private async Task<UpdateJobStatus> CheckAsync()
    {
        Step("check");

        // The previous package is discarded first, so a failed check never leaves an older package
        // marked as checked.
        Discard();
        var uploaded = new FileInfo(Exchange.PackageFile);
        // The size is read only after IsPlainFile passes; 2L << 30 is 2 GiB.
        if (!UpdateExchange.IsPlainFile(uploaded) || uploaded.Length > 2L << 30)
            throw new InvalidDataException("There is no package.");

        // The upload is copied into the work folder with FileShare.None and then deleted, so the
        // check and later hashes refer to the private copy. CopyAsync counts the bytes actually
        // read, so the 2 GiB limit holds even if the file grows after the length check.
        await using (FileStream source = new(uploaded.FullName, FileMode.Open, FileAccess.Read, FileShare.Read),
               copy = new(Package, FileMode.Create, FileAccess.Write, FileShare.None))
            await CopyAsync(source, copy, 2L << 30);
        File.Delete(uploaded.FullName);

        try
        {
            // Brake against archive bombs: the check unpacks temporary folders next to the package.
            await using (var archive = await ZipFile.OpenReadAsync(Package))
                if (archive.Entries.Sum(e => e.Length) > MaxUnpacked)
                    throw new InvalidDataException("The package is too large.");

            // OpenPackage unpacks into a folder under the work folder, and the finally block
            // deletes that folder on success and on failure.
            var (folder, release, _) = Updater.OpenPackage(Package, publicKey, Exchange.Work);
            try
            {
                var updater = new Updater(Options(), publicKey, _commands, Open());
                var problems = (await updater.CheckAsync(release, folder, CancellationToken.None)).Item2;

                _package = new UpdatePackageDto(release.Release.Version, release.Release.Channel,
                    release.Release.ReleasedAt, release.Release.Notes, TrialPaths.Hash(Package),
                    new FileInfo(Package).Length, Now, Problems(problems));
                Change(j => j with { Version = release.Release.Version, Problems = _package.Problems });
                Line($"Package {release.Release.Version} ({release.Release.Channel}, {release.Release.ReleasedAt:yyyy-MM-dd}) – signature OK.");
                problems.ForEach(p => Line("  ✗ " + p.Message));
                // No problems gives Succeeded; any problem gives Problems, even though the
                // signature was valid.
                return problems.Count == 0 ? UpdateJobStatus.Succeeded : UpdateJobStatus.Problems;
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
        catch
        {
            // On any failure, including a bad signature or size, the copied package is removed and
            // the exception goes on to CarryOutAsync.
            Discard();
            throw;
        }
    }

    /// <summary>
    /// The limit is tested before each write, so no more than the limit is ever written. A chunk
    /// that would pass the limit throws before it is written.
    /// </summary>
    private static async Task CopyAsync(Stream source, Stream target, long limit)
    {
        var buffer = new byte[81920];
        long copied = 0;
        int read;
        while ((read = await source.ReadAsync(buffer)) > 0)
        {
            copied += read;
            if (copied > limit)
                throw new InvalidDataException("The package is too large.");
            await target.WriteAsync(buffer.AsMemory(0, read));
        }
    }

    /// <summary>
    /// Returns Succeeded so it can serve directly as the DiscardPackage action; File.Delete does
    /// not throw when the file is already gone.
    /// </summary>
    private UpdateJobStatus Discard()
    {
        _package = null;
        File.Delete(Package);
        return UpdateJobStatus.Succeeded;
    }

    private Task<int> StartTrialAsync(UpdateRequest request)
    {
        // Only a package that is checked and that has not changed since can be a trial.
        if (_package is not { Problems.Count: 0 } || _package.Hash != request.PackageHash ||
            TrialPaths.Hash(Package) != _package.Hash)
            throw new InvalidOperationException("The package is not the one that was checked.");
        // The port must be 1–65535 and the trial length 1–90 days.
        if (request.Port is < 1 or > 65535 || request.Days is < 1 or > 90)
            throw new InvalidOperationException("Wrong options of the trial.");

        return NewTrial().StartAsync(new TrialOptions(Package, request.Databases, request.Port, request.Days,
            Replace: false, 1024), CancellationToken.None);
    }

    private async Task<int> UpdateAsync(UpdateRequest request)
    {
        // Only a running trial can become the production version, and the request must mean it.
        if (TrialState.Read(new TrialPaths(options.Root)) is not { Status: TrialStatus.Running } trial
            || trial.PackageHash != request.PackageHash)
            throw new InvalidOperationException("The trial is not the one the request speaks of.");

        var exit = await new Updater(Options() with { FromTrial = true }, publicKey, _commands, Open())
            .RunAsync(CancellationToken.None);
        // The package file is removed only when the update succeeded.
        if (exit == 0)
            Discard();
        return exit;
    }

    // An unattended trial must not run indefinitely or go unnoticed. Three days before it ends
    // a warning is logged; once it has expired the trial is removed automatically.
    private async Task ExpireAsync()
    {
        // A missing trial state or a status of None means there is nothing to expire.
        var paths = new TrialPaths(options.Root);
        if (TrialState.Read(paths) is not { Status: not TrialStatus.None } trial)
            return;

        // The removal is recorded as a new Discard job requested by "agent", built the same way as
        // in CarryOutAsync, so the observer sees it like any other job.
        if (trial.ExpiresAt <= Now)
        {
            using (_lock.EnterScope())
            {
                _log.Clear();
                _job = new UpdateJobDto(Guid.NewGuid(), UpdateAction.Discard, "agent", Now)
                {
                    Status = UpdateJobStatus.Running, Version = trial.Version,
                };
            }

            // Copied into a separate local before the lambda that Change runs.
            var exit = await NewTrial().RemoveAsync(CancellationToken.None, false);
            var removed = exit;
            Change(j => j with { Status = Ended(removed), FinishedAt = Now });
            return;
        }

        // Warned is written to the trial state before logging, so later ticks do not warn again.
        // For example, a trial ending in 2 days 23 hours is warned about once.
        if (!trial.Warned && trial.Status == TrialStatus.Running && trial.ExpiresAt - Now < TimeSpan.FromDays(3))
        {
            (trial with { Warned = true }).Write(paths);
            await new Installation(Open().Configuration).LogAsync(
                SystemLogLevel.Warning, SystemLogKind.Application,
                "Log.updater.trial_expiring",
                $"The trial of {trial.Version} will be removed on {trial.ExpiresAt:yyyy-MM-dd}",
                [trial.Version, trial.ExpiresAt.LocalDateTime.ToString("yyyy-MM-dd")]);
        }
    }

    /// <summary>
    /// Uses the injected factory when given, otherwise Deployments.Open, and builds a new
    /// deployment on every call.
    /// </summary>
    private IDeployment Open() => open?.Invoke() ?? Deployments.Open(options, publicKey, _commands);
    private Trial NewTrial() => new(Options(), publicKey, _commands, Open());

    // The steps of a long operation and its problems are written to the state file while they
    // happen, not only at the end – somebody watching the operation wants to know where it is.
    private UpdateOptions Options() => options with
    {
        Package = "", WorkFolder = Exchange.Work,
        Watcher = new UpdateWatcher
        {
            Line = Line, Step = Step,
            Problems = problems => Change(j => j with { Problems = Problems(problems) }),
        },
    };

    /// <summary>
    /// Turns updater problems into the state file's form, keeping code, message and arguments.
    /// </summary>
    private static List<UpdateProblemDto> Problems(IEnumerable<UpdateProblem> problems) =>
        problems.Select(p => new UpdateProblemDto(p.Code, p.Message, p.Arguments)).ToList();

    private void Step(string step) =>
        Change(j => j with { Step = step });

    /// <summary>
    /// With 301 lines the first one is removed, leaving the newest 300.
    /// </summary>
    private void Line(string line)
    {
        using var scope = _lock.EnterScope();
        _log.Add(line);
        if (_log.Count > LogLines)
            _log.RemoveRange(0, _log.Count - LogLines);
    }

    private void Change(Func<UpdateJobDto, UpdateJobDto> change)
    {
        using var scope = _lock.EnterScope();
        // Changes apply only to an existing job, so they are ignored when no job exists.
        _job = _job is null ? null : change(_job);
    }

    /// <summary>
    /// The log is copied into the job under the lock, so the snapshot is consistent. I/O and access
    /// errors go to standard error and do not stop the loop.
    /// </summary>
    public void WriteState()
    {
        using var scope = _lock.EnterScope();
        try
        {
            Exchange.WriteState(new UpdateAgentStateDto(Version, Now)
            {
                InstalledVersion = _installed,
                Job = _job is null ? null : _job with { Log = [.. _log] },
                Package = _package,
                Trial = _trial,
                DefaultTrialPort = _trialPort,
            });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"The state could not be written: {exception.Message}");
        }
    }

    /// <summary>
    /// Reads the installed version, the default trial port and a summary of the trial. If reading
    /// fails, the fields keep their previous values.
    /// </summary>
    private void Refresh()
    {
        try
        {
            var deployment = Open();
            var paths = new TrialPaths(options.Root);
            _installed = deployment.InstalledVersion();
            _trialPort = deployment.TrialHost(paths).DefaultPort;
            _trial = TrialState.Read(paths) is { } state
                ? new UpdateTrialDto(state.Version, state.Status.ToString(), state.StartedAt, state.ExpiresAt,
                    state.Url, state.Databases.Select(d => d.Name).ToList(), state.CopySeconds, state.MigrateSeconds,
                    state.Error, state.PackageHash)
                : null;
        }
        catch (Exception exception)
        {
            // This way the problem is found in the log file too, and the state is filled on the
            // next round.
            Console.Error.WriteLine($"The installation could not be read: {exception.Message}");
        }
    }

    // Only the file's size and time are compared – hashing the program every two seconds would
    // be uselessly heavy.
    private static string ProgramMark() =>
        new FileInfo(Path.Combine(AppContext.BaseDirectory, "tfc-update.dll")) is { Exists: true } file
            ? $"{file.Length} {file.LastWriteTimeUtc:O}"
            : "";
}
