using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Npgsql;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Branding;
using PrileNix.Contracts.Plugins;
using PrileNix.Domain;
using PrileNix.Infrastructure.Files;

namespace PrileNix.Infrastructure.Installation.Copies;

/// <summary>
/// The copies of the whole installation.
///
/// A copy is one file: every database goes through its own dump, the files of the organizations
/// and (with a password) the key Data Protection keeps are added, and the file goes to each place
/// that is on. What cannot go to one place is written down and does not stand in the way of the
/// other places; older copies there are removed by the plan.
///
/// A copy is encrypted when there is a password and plain otherwise; a copy that can leave the
/// machine needs a password.
/// </summary>
public sealed partial class BackupService
{
    /// <summary>
    /// The setting that says where the copy is made.
    /// </summary>
    public const string WorkPathKey = "System:BackupWorkPath";
    public const int MinPasswordLength = 12;
    public const int MaxKeep = 366;
    private const int RunsKept = 100;
    private const int RunsShown = 20;
    private static readonly TimeSpan OverdueAfter = TimeSpan.FromHours(48);

    private readonly SystemDatabase _system;
    private readonly IConfiguration _configuration;
    private readonly IBackupStoreFactory _stores;
    private readonly TimeProvider _clock;
    private readonly ILogger<BackupService> _logger;
    private readonly PostgresTools _tools;
    private readonly IOptions<FileStoreOptions>? _files;
    private readonly IHostApplicationLifetime? _lifetime;
    private readonly IDatabaseDumper? _dumper;
    private readonly IDataProtector _protector;
    private readonly SemaphoreSlim _oneAtATime = new(1, 1);
    private readonly TimeZoneInfo _zone;

    public BackupService(
        SystemDatabase system,
        IConfiguration configuration,
        IDataProtectionProvider protection,
        IBackupStoreFactory stores,
        TimeProvider clock,
        ILogger<BackupService> logger,
        PostgresTools tools,
        IOptions<FileStoreOptions>? files = null,
        IHostApplicationLifetime? lifetime = null,
        IDatabaseDumper? dumper = null)
    {
        _system = system;
        _configuration = configuration;
        _stores = stores;
        _clock = clock;
        _logger = logger;
        _tools = tools;
        _files = files;
        _lifetime = lifetime;
        _dumper = dumper;
        _protector = protection.CreateProtector("PrileNix.Installation.Backups");
        // With no zone set, Europe/Warsaw is used. An unknown zone id throws, so the service
        // cannot be made with a wrong setting.
        _zone = TimeZoneInfo.FindSystemTimeZoneById(configuration["Company:TimeZone"] is { Length: > 0 } zone ? zone : "Europe/Warsaw");
    }

    // ------------------------------------------------------------------------ where (place)

    /// <summary>The files of the customers’ organizations.</summary>
    private string FilesRoot => Path.GetFullPath(_files?.Value.Root ?? new FileStoreOptions().Root);

    /// <summary>
    /// The base the copy is made on: the database dumps are written there and handed on from there.
    /// </summary>
    public string WorkFolder => Path.GetFullPath(
        _configuration[WorkPathKey] is { Length: > 0 } value ? value : Path.Combine(FilesRoot, "backups", "work"));

    /// <summary>The key Data Protection keeps, present only when it keeps them in a folder of its own.</summary>
    private string? KeysFolder
    {
        get
        {
            var value = _configuration["DataProtection:KeysPath"];
            // Without the setting, or without the folder, there are no keys in the copy and
            // KeysAvailable is false.
            return value is { Length: > 0 } && Directory.Exists(value) ? Path.GetFullPath(value) : null;
        }
    }

    // ------------------------------------------------------------------------ the plan of copies

    /// <summary>What there is to show on the page of the copies; it opens the plan itself if it isn’t there yet.</summary>
    public async Task<BackupPlanDto> GetAsync(CancellationToken cancellationToken)
    {
        await using var db = _system.CreateContext();
        var plan = await PlanAsync(db, cancellationToken);
        var targets = await db.BackupTargets.AsNoTracking().OrderBy(t => t.CreatedAt).ToListAsync(cancellationToken);
        var runs = await db.BackupRuns.AsNoTracking().OrderByDescending(r => r.StartedAt).Take(RunsShown).ToListAsync(cancellationToken);
        // With a dumper of its own, the PostgreSQL tools are not looked for and are reported as
        // available.
        var tools = _dumper is null ? await _tools.CheckAsync(_system.ConnectionString, cancellationToken) : new TestCopyToolsDto(true, null);
        var now = _clock.GetUtcNow();
        var trial = TrialMode.IsOn(_configuration);
        // The cast to a nullable type makes MaxAsync return null when there is no good run,
        // instead of throwing.
        var lastSuccess = await db.BackupRuns.Where(r => r.Status == BackupRunStatus.Ok).MaxAsync(r => (DateTimeOffset?)r.StartedAt, cancellationToken);

        var dto = new BackupPlanDto(
            plan.Enabled,
            $"{plan.MinuteOfDay / 60:00}:{plan.MinuteOfDay % 60:00}",
            _zone.Id, plan.IncludeFiles, plan.KeepDaily, plan.KeepWeekly, plan.Password is not null,
            plan.Enabled && !trial ? NextRun(plan, now) : null,
            targets.Select(Dto).ToList(), runs.Select(Dto).ToList())
        {
            CanBackUp = tools.DumpAvailable,
            ToolVersion = tools.Version,
            KeysAvailable = KeysFolder is not null,
            FilesSize = FilesToCopy().Sum(f => f.Length),
        };

        // Overdue only when the plan is on and has had a chance to run (been on for a while),
        // and not in a trial.
        var enabledSince = plan is { Enabled: true, EnabledAt: { } on } ? on : (DateTimeOffset?)null;
        // The wait is counted from the later of the last good copy and the moment the plan was
        // turned on. A success from before the plan was last turned on does not count. For
        // example, a plan turned on at 10:00 with no good copy since is overdue 48 hours later, at
        // 10:00 two days on.
        return dto with
        {
            Overdue = plan.Enabled && !trial && enabledSince is { } since
                      && now - (lastSuccess is { } last && last > since ? last : since) > OverdueAfter,
            Trial = trial,
        };
    }

    public async Task<IReadOnlyList<BackupRunDto>> RunsAsync(CancellationToken cancellationToken)
    {
        await using var db = _system.CreateContext();
        var runs = await db.BackupRuns.AsNoTracking().OrderByDescending(r => r.StartedAt).Take(RunsShown).ToListAsync(cancellationToken);
        return runs.Select(Dto).ToList();
    }

    public async Task<BackupPlanDto> SaveAsync(SaveBackupPlanRequest request, string operatorName, CancellationToken cancellationToken)
    {
        // Only 24-hour HH:mm is accepted; "7:45" is refused.
        if (!TimeOnly.TryParseExact((request.Time ?? "").Trim(), "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
        {
            throw new DomainException("backup_time_invalid");
        }

        // At least one daily copy is always kept. Weekly copies may be 0.
        if (request.KeepDaily is < 1 or > MaxKeep || request.KeepWeekly is < 0 or > MaxKeep)
        {
            throw new DomainException("backup_keep_invalid", MaxKeep);
        }

        await using var db = _system.CreateContext();
        var plan = await PlanAsync(db, cancellationToken);

        // A new password turns the encryption on or changes it (long enough); it is removed with a
        // switch of its own.
        if (!string.IsNullOrEmpty(request.Password))
        {
            if (request.Password.Length < MinPasswordLength)
            {
                throw new DomainException("backup_password_short", MinPasswordLength);
            }

            // The password is stored only in its protected form. An empty password in the request
            // keeps the one there is, and RemovePassword counts only when no new password is
            // given.
            plan.Password = _protector.Protect(request.Password);
        }
        else if (request.RemovePassword)
        {
            plan.Password = null;
        }

        var targets = await db.BackupTargets.AsNoTracking().Where(t => t.Enabled).ToListAsync(cancellationToken);
        // This is checked after the password change, so removing the password while a place
        // outside the machine is on is refused.
        EnsurePassword(plan, targets);

        // A copy that is automatic with no place to take it would stay in the `work` folder,
        // which nothing takes away and nobody expects to be there.
        if (request.Enabled && targets.Count == 0)
        {
            throw new DomainException("backup_no_target");
        }

        var now = _clock.GetUtcNow();
        // EnabledAt moves only when the plan goes from off to on. Saving an enabled plan again
        // keeps the time the overdue check counts from.
        if (request.Enabled && !plan.Enabled)
        {
            plan.EnabledAt = now;
        }

        // The minute of the day is in 0–1439. For example, 07:45 is 465.
        var minute = time.Hour * 60 + time.Minute;
        var local = TimeZoneInfo.ConvertTime(now, _zone);

        // Turning the copy on, or moving it to a time already past today, counts today as done:
        // the first copy is made on the next day.
        if (request.Enabled && (!plan.Enabled || minute != plan.MinuteOfDay) && local.TimeOfDay.TotalMinutes >= minute)
        {
            plan.LastScheduledOn = DateOnly.FromDateTime(local.DateTime);
        }
        // A time changed to one still ahead today leaves today's copy to be made at that time.
        else if (minute != plan.MinuteOfDay)
        {
            plan.LastScheduledOn = null;
        }

        plan.Enabled = request.Enabled;
        plan.MinuteOfDay = minute;
        plan.IncludeFiles = request.IncludeFiles;
        plan.KeepDaily = request.KeepDaily;
        plan.KeepWeekly = request.KeepWeekly;
        await db.SaveChangesAsync(cancellationToken);

        _logger.LogWarning("The plan of copies of the installation changed by {Operator}: automatic {Enabled}", operatorName, plan.Enabled);
        return await GetAsync(cancellationToken);
    }

    // ------------------------------------------------------------------------ a place of the copies

    public async Task<Guid> SaveTargetAsync(Guid? id, SaveBackupTargetRequest request, string operatorName, CancellationToken cancellationToken)
    {
        await using var db = _system.CreateContext();
        var target = id is { } existing
            ? await db.BackupTargets.SingleOrDefaultAsync(t => t.Id == existing, cancellationToken) ?? throw new NotFoundException("BackupTarget", existing)
            : new BackupTarget { CreatedAt = _clock.GetUtcNow() };

        Apply(target, request);
        // A place outside the machine cannot be saved as on while the plan has no password.
        EnsurePassword(await PlanAsync(db, cancellationToken), [target]);

        if (id is null)
        {
            db.BackupTargets.Add(target);
        }

        await db.SaveChangesAsync(cancellationToken);
        _logger.LogWarning("The place of copies {Target} ({Kind}) saved by {Operator}", target.Name, target.Kind, operatorName);
        return target.Id;
    }

    public async Task DeleteTargetAsync(Guid id, string operatorName, CancellationToken cancellationToken)
    {
        await using var db = _system.CreateContext();
        var target = await db.BackupTargets.SingleOrDefaultAsync(t => t.Id == id, cancellationToken) ?? throw new NotFoundException("BackupTarget", id);
        db.BackupTargets.Remove(target);
        await db.SaveChangesAsync(cancellationToken);
        _logger.LogWarning("The place of copies {Target} ({Kind}) removed by {Operator} (the copies there stay)", target.Name, target.Kind, operatorName);
    }

    /// <summary>
    /// Checks a place of copies with a small file of its own: sending it, seeing it and removing it.
    /// For a place already on the list the password left in the form keeps what is there – the form
    /// does not show secrets, and checking the address of a place is not changing its password.
    /// </summary>
    public async Task TestTargetAsync(Guid? id, SaveBackupTargetRequest request, CancellationToken cancellationToken)
    {
        // The stored secret is taken first. Apply replaces it only when the form carries a new
        // one, and clears it for a folder.
        var target = new BackupTarget();
        if (id is { } existing)
        {
            await using var db = _system.CreateContext();
            target.Secret = await db.BackupTargets.Where(t => t.Id == existing).Select(t => t.Secret).SingleOrDefaultAsync(cancellationToken);
        }

        Apply(target, request);
        var store = _stores.Create(Options(target));

        Directory.CreateDirectory(WorkFolder);
        var local = Path.Combine(WorkFolder, "test-" + Guid.NewGuid().ToString("N") + ".txt");
        // The name is random, so the test never touches a real copy. It also does not match
        // CopyName, so rotation never removes it.
        var remote = "prilenix-test-" + Guid.NewGuid().ToString("N")[..8] + ".txt";
        try
        {
            await File.WriteAllTextAsync(local, "PrileNix – test of the place of the copies.", cancellationToken);
            await store.UploadAsync(remote, local, cancellationToken);

            var size = await store.SizeAsync(remote, cancellationToken);
            var listed = (await store.ListAsync(remote, cancellationToken)).Contains(remote);
            // The test file is removed before the checks, so it is not left behind when a check
            // fails.
            await store.DeleteAsync(remote, cancellationToken);

            if (size != new FileInfo(local).Length || !listed)
            {
                throw new IOException("the file sent is not there");
            }
        }
        catch (Exception ex) when (ex is not DomainException and not OperationCanceledException)
        {
            _logger.LogWarning(ex, "The test of a place of copies failed ({Kind})", target.Kind);
            throw new DomainException("backup_target_failed", Message(ex));
        }
        finally
        {
            File.Delete(local);
        }
    }

    // ------------------------------------------------------------------------ a copy

    /// <summary>If one is being made now – the page shows it and the change of the plan has to wait.</summary>
    public bool IsRunning => _oneAtATime.CurrentCount == 0;

    /// <summary>Makes one, started by hand or by the setup, and says which one it is; the copying goes on by itself.</summary>
    public async Task<Guid> StartAsync(string operatorName, CancellationToken cancellationToken)
    {
        var run = await BeginAsync(operatorName, cancellationToken);

        // A copy of the whole installation belongs to no request, so it goes on until it is a copy
        // or it is known why it is not one – only the end of the application stops it.
        _ = Task.Run(() => ExecuteAsync(run, _lifetime?.ApplicationStopping ?? CancellationToken.None), CancellationToken.None);
        return run;
    }

    /// <summary>
    /// Makes a copy and says what came of it, for a run that is wished for and taken in the same breath –
    /// the database, the files and (with a password) the key Data Protection keeps are put together, and
    /// the copy goes to the places that are on.
    /// </summary>
    public async Task<BackupRunDto> RunAsync(string? operatorName, CancellationToken cancellationToken)
    {
        var run = await BeginAsync(operatorName, cancellationToken);
        await ExecuteAsync(run, cancellationToken);

        await using var db = _system.CreateContext();
        // The ending is read whatever the token says, since the run has already been recorded.
        var done = await db.BackupRuns.AsNoTracking().SingleAsync(r => r.Id == run, CancellationToken.None);
        return Dto(done);
    }

    /// <summary>
    /// The planned run, if one is due – the caller keeps asking until the clock is through today
    /// and the copy is had: a copy that had a failure is not made again every minute. True when a
    /// copy is made now.
    /// </summary>
    public async Task<bool> RunDueAsync(CancellationToken cancellationToken)
    {
        if (TrialMode.IsOn(_configuration))
        {
            return false;
        }

        var local = TimeZoneInfo.ConvertTime(_clock.GetUtcNow(), _zone);
        var day = DateOnly.FromDateTime(local.DateTime);

        await using (var db = _system.CreateContext())
        {
            var plan = await PlanAsync(db, cancellationToken);
            if (!plan.Enabled || plan.LastScheduledOn >= day || local.TimeOfDay.TotalMinutes < plan.MinuteOfDay || IsRunning)
            {
                return false;
            }

            // The day is stored as done before the copy is made, so a copy that fails is not tried
            // again every minute; the next try is at the planned time on the next day.
            plan.LastScheduledOn = day;
            await db.SaveChangesAsync(cancellationToken);
        }

        // The day is already marked. If RunAsync throws here, today still counts as done.
        await RunAsync(operatorName: null, cancellationToken);
        return true;
    }

    /// <summary>The runs that just stayed without an end (the machine that turned off) are not left running.</summary>
    public async Task CleanUpAsync(CancellationToken cancellationToken)
    {
        await using var db = _system.CreateContext();
        // Every run still marked Running is closed as interrupted directly in the database.
        await db.BackupRuns.Where(r => r.Status == BackupRunStatus.Running)
            .ExecuteUpdateAsync(u => u.SetProperty(r => r.Status, BackupRunStatus.Failed)
                .SetProperty(r => r.FinishedAt, _clock.GetUtcNow())
                .SetProperty(r => r.Error, "interrupted"), cancellationToken);

        // What an interrupted copy left in the work folder is not kept.
        ClearWork();
    }

    /// <summary>
    /// Opens the run and sends back its identifier; the copy is made afterwards (ExecuteAsync), with
    /// its own connections – while the press of the button waits for what can be said at the start.
    /// </summary>
    private async Task<Guid> BeginAsync(string? operatorName, CancellationToken cancellationToken)
    {
        // No copy is made in a trial.
        if (TrialMode.IsOn(_configuration))
        {
            throw new DomainException("trial_not_available");
        }

        // WaitAsync with zero does not wait: a second copy asked for while one is being made fails
        // at once with backup_running. From here the slot belongs to this run. It is given back
        // here only if opening the run fails; otherwise ExecuteAsync gives it back when it ends.
        if (!await _oneAtATime.WaitAsync(0, cancellationToken))
        {
            throw new DomainException("backup_running");
        }

        try
        {
            await using var db = _system.CreateContext();
            if (!await db.BackupTargets.AnyAsync(t => t.Enabled, cancellationToken))
            {
                throw new DomainException("backup_no_target");
            }

            var run = new BackupRun { StartedAt = _clock.GetUtcNow(), Status = BackupRunStatus.Running, StartedBy = operatorName };
            db.BackupRuns.Add(run);
            await db.SaveChangesAsync(cancellationToken);
            return run.Id;
        }
        catch
        {
            _oneAtATime.Release();
            throw;
        }
    }

    private async Task ExecuteAsync(Guid runId, CancellationToken cancellationToken)
    {
        var results = new List<BackupRunTargetDto>();
        string? error = null;
        string? name = null;
        var size = 0L;
        var databases = 0;

        try
        {
            await using var db = _system.CreateContext();
            var plan = await PlanAsync(db, cancellationToken);

            // The targets are tracked on purpose: the LastSuccessAt and LastError set below are
            // written by the SaveChangesAsync after the loop.
            var targets = await db.BackupTargets.Where(t => t.Enabled).OrderBy(t => t.CreatedAt).ToListAsync(cancellationToken);
            // The password rule is checked again at run time, because the places may have changed
            // since the plan was saved.
            EnsurePassword(plan, targets);

            var installation = await db.Installation.AsNoTracking().Where(i => i.Id == 1).Select(i => i.InstallationId).SingleOrDefaultAsync(cancellationToken);
            // A password that can no longer be unprotected fails the whole run with
            // backup_secret_unreadable.
            var password = plan.Password is null ? null : Unprotect(plan.Password);

            var prefix = Prefix(installation);
            // The stamp is local time in the company zone. The extension tells an encrypted copy
            // (.tfcbackup) from a plain one (.zip).
            name = prefix + TimeZoneInfo.ConvertTime(_clock.GetUtcNow(), _zone).ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
                   + (password is null ? ".zip" : ".tfcbackup");

            // This removes whatever an earlier run left before the new file is made.
            ClearWork();
            Directory.CreateDirectory(WorkFolder);
            var file = Path.Combine(WorkFolder, name);
            databases = await BuildAsync(file, installation, plan.IncludeFiles, password, cancellationToken);
            size = new FileInfo(file).Length;

            // What fails at one place is written down and never stands in the way of the others.
            foreach (var target in targets)
            {
                var now = _clock.GetUtcNow();

                try
                {
                    var store = _stores.Create(Options(target));
                    await store.UploadAsync(name, file, cancellationToken);

                    // A copy with the wrong size, or none, plainly is not there as it is supposed to be.
                    var remote = await store.SizeAsync(name, cancellationToken);
                    // A size that cannot be read (null) also counts as the copy not being there.
                    if (remote != size)
                    {
                        throw new IOException($"the size of the copy there is {remote?.ToString(CultureInfo.InvariantCulture) ?? "unknown"}, not {size.ToString(CultureInfo.InvariantCulture)}");
                    }

                    target.LastSuccessAt = now;
                    // Older copies are rotated only at a place that holds the new copy whole. A
                    // failed rotation does not fail the place; its message is kept as the third
                    // field.
                    results.Add(new BackupRunTargetDto(target.Name, true, await RotateAsync(store, prefix, plan, cancellationToken)));
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                {
                    _logger.LogError(ex, "The copy of the installation {File} was not saved in {Target}", name, target.Name);
                    target.LastErrorAt = now;
                    target.LastError = Message(ex);
                    results.Add(new BackupRunTargetDto(target.Name, false, Message(ex)));
                }
            }

            // What happened at each place is saved whatever the token says.
            await db.SaveChangesAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            error = ex is OperationCanceledException ? "interrupted" : ex is DomainException d ? d.Code : Message(ex);
            _logger.LogError(ex, "The copy of the installation failed");
        }
        finally
        {
            try
            {
                ClearWork();
                await FinishAsync(runId, name, size, databases, error, results);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "The end of the copy of the installation was not recorded");
            }
            finally
            {
                // The slot is given back in the innermost finally, so a run whose end could not be
                // recorded still lets the next copy start.
                _oneAtATime.Release();
            }
        }
    }

    /// <summary>Records how the run ended and keeps only the newest runs.</summary>
    private async Task FinishAsync(Guid runId, string? name, long size, int databases, string? error, List<BackupRunTargetDto> results)
    {
        await using var db = _system.CreateContext();
        var run = await db.BackupRuns.SingleAsync(r => r.Id == runId);
        run.FinishedAt = _clock.GetUtcNow();
        run.FileName = name;
        run.Size = size;
        run.Databases = databases;
        // The error is cut to 1000 characters before it is stored.
        run.Error = error is { Length: > 1000 } ? error[..1000] : error;
        run.Targets = JsonSerializer.Serialize(results, BackupManifest.Json);
        // Any error makes the run Failed, and so does a run where no place took the copy. All(r =>
        // !r.Ok) is also true for an empty list, so a run with no results is Failed too. If every
        // place took it, it is Ok; if only some did, it is Partial.
        run.Status = error is null && !results.All(r => !r.Ok)
            ? results.All(r => r.Ok) ? BackupRunStatus.Ok : BackupRunStatus.Partial
            : BackupRunStatus.Failed;
        await db.SaveChangesAsync();

        // Only the newest 100 runs are kept. The ids to remove are read first and then deleted in
        // the database.
        var removed = await db.BackupRuns.OrderByDescending(r => r.StartedAt).Skip(RunsKept).Select(r => r.Id).ToListAsync();
        await db.BackupRuns.Where(r => removed.Contains(r.Id)).ExecuteDeleteAsync();

        if (run.Status == BackupRunStatus.Ok)
        {
            _logger.LogInformation("The copy of the installation {File} made ({Size} B, {Databases} databases)", name, size, databases);
        }
    }

    /// <summary>
    /// Writes the copy: encrypted when there is a password and plain otherwise, with the manifest at its end.
    /// </summary>
    private async Task<int> BuildAsync(string file, Guid installation, bool includeFiles, string? password, CancellationToken cancellationToken)
    {
        if (_dumper is null)
        {
            var tools = await _tools.CheckAsync(_system.ConnectionString, cancellationToken);
            if (!tools.DumpAvailable)
            {
                throw new DomainException("database_backup_tools_missing");
            }
        }

        List<InstalledDatabase> companies;
        await using (var db = _system.CreateContext())
        {
            // The databases of the companies are read before the archive is opened.
            companies = await db.Databases.AsNoTracking().OrderBy(d => d.Position).ThenBy(d => d.Key).ToListAsync(cancellationToken);
        }

        var entries = new List<BackupDatabase>();
        var count = 0;
        var moved = 0;
        ZipArchive archive;

        // CreateNew throws if the file already exists. The work folder is cleared before each
        // build, so a leftover with the same name does not stop the copy.
        await using (var destination = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024))
        await using (var output = password is null ? null : BackupEncryption.Encrypt(destination, password))
        using (archive = new ZipArchive(output ?? destination, ZipArchiveMode.Create, leaveOpen: true))
        {
            // The system database first, then each company by its key.
            await Dump("_system", "system", "Default", new NpgsqlConnectionStringBuilder(_system.ConnectionString).Database ?? "", _system.ConnectionString);

            foreach (var company in companies)
            {
                await Dump(company.Key, company.Name, company.Server, company.DatabaseName, _system.ConnectionStringOf(company.Server, company.DatabaseName));
            }

            var filesRoot = FilesRoot;
            if (includeFiles)
            {
                foreach (var file2 in FilesToCopy())
                {
                    try
                    {
                        // Only .bin files are compressed. Every other file is stored as it is.
                        // Entry names always use '/', whatever separator the platform uses.
                        await archive.AddAsync("files/" + Path.GetRelativePath(filesRoot, file2.FullName).Replace('\\', '/'), file2.FullName, file2.Extension == ".bin" ? CompressionLevel.Fastest : CompressionLevel.NoCompression, cancellationToken);
                        ++count;
                    }
                    catch (FileNotFoundException)
                    {
                        // A file removed since it was listed is simply not in the copy.
                    }
                }
            }

            // The keys of Data Protection go only into an encrypted copy.
            if (password is not null && KeysFolder is { } keys)
            {
                foreach (var key in Directory.GetFiles(keys, "*.xml"))
                {
                    await archive.AddAsync("keys/" + Path.GetFileName(key), key, CompressionLevel.Fastest, cancellationToken);
                    ++moved;
                }
            }

            // The manifest is last, what it owns is counted when all the rest are in.
            var manifest = new BackupManifest(1, HostVersion.Current, installation, _clock.GetUtcNow(), entries, includeFiles, count, moved);
            await using (var manifestEntry = archive.CreateEntry("manifest.json", CompressionLevel.Fastest).Open())
            {
                await JsonSerializer.SerializeAsync(manifestEntry, manifest, BackupManifest.Json, cancellationToken);
            }
        }

        // The count includes the system database. For example, three companies give 4.
        return entries.Count;

        async Task Dump(string key, string title, string? server, string databaseName, string connectionString)
        {
            var dump = Path.Combine(WorkFolder, key + ".dump");
            try
            {
                if (_dumper is not null)
                {
                    await _dumper.DumpAsync(connectionString, dump, cancellationToken);
                }
                else
                {
                    await _tools.DumpAsync(connectionString, dump, cancellationToken);
                }

                var entry = "databases/" + key + ".dump";
                var (size, crc) = await archive.AddAsync(entry, dump, CompressionLevel.NoCompression, cancellationToken);
                // An empty dump stops the whole copy: the exception leaves BuildAsync and the run
                // fails.
                if (size == 0)
                {
                    throw new DomainException("database_copy_failed", key);
                }

                entries.Add(new BackupDatabase(key, title, server, databaseName, entry, size, crc));
            }
            finally
            {
                // Each dump is removed as soon as it is in the archive, or when it fails. The work
                // folder never holds more than one dump beside the archive.
                File.Delete(dump);
            }
        }
    }

    /// <summary>The files of the organizations that go into the copy.</summary>
    private IEnumerable<FileInfo> FilesToCopy()
    {
        var root = new DirectoryInfo(FilesRoot);
        if (!root.Exists)
        {
            // With no base folder there is nothing to copy, and FilesSize is 0.
            return [];
        }

        // Every organization has its own folder: the base is copied whole, minus the copies themselves
        // (`backups` is the base’s own folder) and what is being written (a paper that is not locked yet).
        var work = WorkFolder + Path.DirectorySeparatorChar;
        // Only the subfolders of the base are walked. Files lying directly in the base are not
        // copied. The work folder is left out by its full path, since the setting can put it
        // anywhere inside the base.
        return root.EnumerateDirectories()
            .Where(d => d.Name != "backups")
            .SelectMany(d => d.EnumerateFiles("*", SearchOption.AllDirectories))
            .Where(f => f.Extension != ".tmp" && !f.FullName.StartsWith(work, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Older copies at a place are removed: the newest ones are kept, daily and weekly.</summary>
    private async Task<string?> RotateAsync(IBackupStore store, string prefix, BackupPlan plan, CancellationToken cancellationToken)
    {
        try
        {
            var due = (await store.ListAsync(prefix, cancellationToken))
                .Select(name => (name, match: CopyName().Match(name)))
                .Where(x => x.match.Success && x.name.StartsWith(prefix, StringComparison.Ordinal))
                .ToDictionary(x => x.name, x => DateTime.ParseExact(x.match.Groups[1].Value, "yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));

            foreach (var old in ScheduledRotation.ToRemove(due, plan.KeepDaily, plan.KeepWeekly))
            {
                await store.DeleteAsync(old, cancellationToken);
                _logger.LogInformation("An older copy of the installation removed: {File}", old);
            }

            return null;
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Older copies of the installation were not removed");
            return Message(ex);
        }
    }

    /// <summary>
    /// Group 1 is the stamp that ExecuteAsync writes into the name with the format yyyyMMdd-HHmmss.
    /// The two formats have to change together, or rotation no longer sees the copies. Names that
    /// do not match, such as the test file, are never removed.
    /// </summary>
    [GeneratedRegex(@"^prilenix-[0-9a-f]{8}-(\d{8}-\d{6})\.(zip|tfcbackup)$")]
    private static partial Regex CopyName();

    // ------------------------------------------------------------------------ rule and help

    private string Prefix(Guid installation) => $"{BrandInfo.FilePrefixOf(_configuration["Branding:Brand"])}-{installation.ToString("N")[..8]}-";

    /// <summary>The dump and archive left in the work folder by a copy that failed are not kept.</summary>
    private void ClearWork()
    {
        if (!Directory.Exists(WorkFolder))
        {
            return;
        }

        foreach (var file in Directory.GetFiles(WorkFolder))
        {
            try
            {
                File.Delete(file);
            }
            catch (IOException)
            {
                // A file is still being copied; a half written copy goes away at the next run.
            }
        }
    }

    private static async Task<BackupPlan> PlanAsync(SystemDbContext db, CancellationToken cancellationToken)
    {
        // The plan is the single row with Id 1. A new one is only added to the context, and it is
        // stored when the caller saves.
        var plan = await db.BackupPlans.SingleOrDefaultAsync(p => p.Id == 1, cancellationToken);
        if (plan is null)
        {
            plan = new BackupPlan();
            db.BackupPlans.Add(plan);
        }

        return plan;
    }

    /// <summary>
    /// A copy that can leave the machine has to be encrypted; one that cannot leave it has
    /// nothing needing protection. So when the switch taking it away is on, there is a password.
    /// </summary>
    private static void EnsurePassword(BackupPlan plan, IEnumerable<BackupTarget> targets)
    {
        // Folder places and places that are off never need a password.
        if (plan.Password is null && targets.Any(t => t is { Enabled: true, Kind: not BackupTargetKind.Folder }))
        {
            throw new DomainException("backup_password_needed");
        }
    }

    private void Apply(BackupTarget target, SaveBackupTargetRequest request)
    {
        if (!Enum.IsDefined(request.Kind))
        {
            throw new DomainException("backup_target_invalid");
        }

        target.Kind = request.Kind;
        target.Name = Keep(request.Name, 100) ?? throw new DomainException("backup_target_name");
        target.Enabled = request.Enabled;
        target.Path = Keep(request.Path, 500);
        target.Host = Keep(request.Host, 200);
        target.Port = request.Port;
        target.UserName = Keep(request.UserName, 200);
        target.Tls = request.Tls;
        target.Endpoint = Keep(request.Endpoint, 300);
        target.Region = Keep(request.Region, 60);
        target.Bucket = Keep(request.Bucket, 100);
        target.AccessKey = Keep(request.AccessKey, 200);
        target.PathStyle = request.PathStyle;

        if (!string.IsNullOrEmpty(request.Secret))
        {
            target.Secret = _protector.Protect(request.Secret);
        }

        switch (target.Kind)
        {
            case BackupTargetKind.Folder:
                // A copy folder is an absolute path of its own, and it isn’t inside the base of the files.
                if (target.Path is not { Length: > 0 } path || !Path.IsPathFullyQualified(path))
                {
                    throw new DomainException("backup_folder_absolute");
                }

                var full = Path.GetFullPath(path) + Path.DirectorySeparatorChar;
                if (full.StartsWith(FilesRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    throw new DomainException("backup_folder_in_files");
                }

                target.Secret = null;
                break;

            case BackupTargetKind.Ftp:
                // A port that is not given (null) is allowed; only a given port outside 1–65535 is
                // refused.
                if (target.Host is null || Uri.CheckHostName(target.Host) == UriHostNameType.Unknown || target.Port is < 1 or > 65535)
                {
                    throw new DomainException("backup_ftp_host");
                }

                break;

            default: // S3 and the services compatible with it
                // An endpoint is optional. When one is given, it must be an absolute http or https
                // address with no path beyond "/".
                if (target.Bucket is null || target.AccessKey is null || !BucketName().IsMatch(target.Bucket)
                    || target.Endpoint is { } endpoint
                       && (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http") || uri.AbsolutePath != "/"))
                {
                    throw new DomainException("backup_s3_invalid");
                }

                break;
        }
    }

    /// <summary>A bucket is a name of letters, digits, dots and dashes.</summary>
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._-]{1,99}$")]
    private static partial Regex BucketName();

    private BackupTargetOptions Options(BackupTarget t)
        => new(t.Kind, t.Path, t.Host, t.Port, t.UserName, t.Tls, t.Endpoint, t.Region, t.Bucket, t.AccessKey, t.PathStyle, t.Secret is null ? null : Unprotect(t.Secret));

    /// <summary>A password of an external place that cannot be opened: said clearly, the password has to be filled in again.</summary>
    private string Unprotect(string value)
    {
        try
        {
            return _protector.Unprotect(value);
        }
        catch (CryptographicException)
        {
            throw new DomainException("backup_secret_unreadable");
        }
    }

    internal static string? Keep(string? text, int max)
    {
        var value = string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        // The length is measured after trimming. Text that is blank becomes null rather than an
        // error.
        return value?.Length > max ? throw new DomainException("backup_target_invalid") : value;
    }

    /// <summary>The message that goes on the page: domain errors speak in their codes, the rest in their own words.</summary>
    private static string Message(Exception ex)
    {
        // The inner message of an IOException is not added. Every message is cut to 500
        // characters.
        var text = ex is DomainException d ? d.Code : ex.InnerException is { } inner && ex is not IOException ? $"{ex.Message} {inner.Message}" : ex.Message;
        return text.Length > 500 ? text[..500] : text;
    }

    private DateTimeOffset NextRun(BackupPlan plan, DateTimeOffset now)
    {
        var local = TimeZoneInfo.ConvertTime(now, _zone);
        var today = DateOnly.FromDateTime(local.DateTime);
        // If today's copy is already done, the next one is tomorrow.
        var day = plan.LastScheduledOn >= today ? today.AddDays(1) : today;
        var at = day.ToDateTime(TimeOnly.MinValue).AddMinutes(plan.MinuteOfDay);
        // For example, 02:30 on the night the clocks go forward does not exist, so the next run is
        // shown at 03:30.
        if (_zone.IsInvalidTime(at))
        {
            // A minute skipped when the clocks go forward is taken an hour later.
            at = at.AddHours(1);
        }

        return new DateTimeOffset(at, _zone.GetUtcOffset(at));
    }

    private static BackupTargetDto Dto(BackupTarget t) => new(t.Id, t.Kind, t.Name, t.Enabled, t.Path, t.Host, t.Port, t.UserName, t.Tls, t.Endpoint, t.Region, t.Bucket, t.AccessKey, t.PathStyle, t.Secret is not null, t.LastSuccessAt, t.LastErrorAt, t.LastError);

    /// <summary>
    /// A run with no stored targets shows an empty list.
    /// </summary>
    private static BackupRunDto Dto(BackupRun r) => new(r.Id, r.StartedAt, r.FinishedAt, r.Status, r.StartedBy, r.FileName, r.Size, r.Databases, r.Error, JsonSerializer.Deserialize<List<BackupRunTargetDto>>(r.Targets, BackupManifest.Json) ?? []);
}
