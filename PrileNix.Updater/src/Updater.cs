using System.IO.Compression;

using PrileNix.Contracts.Licensing;
using PrileNix.Contracts.Logs;
using PrileNix.Licensing;

namespace PrileNix.Updater;

/// <summary>
/// Opens its own deployment from the options and key when none is given. It then uses the given
/// runner or a fresh CommandRunner, while _commands itself stays null.
/// </summary>
public sealed class Updater( UpdateOptions options, byte[] publicKey, ICommandRunner? commands = null, IDeployment? deployment = null)
{
    private UpdateOptions _options = options;
    private byte[] _publicKey = publicKey;
    private ICommandRunner? _commands = commands;

    private readonly IDeployment _deployment = deployment ??        Deployments.Open( options, publicKey, commands ?? new CommandRunner());

    private readonly List<string> _log = new List<string>();

    public IDeployment Deployment => _deployment;

    private Backups CreateBackups() => new( BackupFolders.Of( _deployment, _options.BackupsFolder ), _deployment.Tools );

    public void Log(string line)
    {
        // The stamp is local time with hours only, so log lines carry no date.
        var stamped = $"{DateTime.Now:HH:mm:ss} {line}";
        _log.Add( stamped );
        Console.WriteLine( stamped );
        // Both Watcher and its Line may be null; then the line only goes to the list and the
        // console.
        _options.Watcher?.Line?.Invoke( stamped );
    }


    private void Step(string step)
        => _options.Watcher?.Step?.Invoke( step );

    private bool ForceChannelSatisfied( UpdateProblem p ) => !p.Forcible || !_options.ForceChannel;

    /// <summary>
    /// Checks, before anything on the machine is touched, whether the package
    /// at that place is a release that can be installed at all: it extracts a
    /// zip, checks the signature of the package, and looks for the application
    /// inside.
    /// </summary>
    /// <returns>
    /// The folder the package lies open in, the signed content of it, and
    /// whether it was a temporary folder this call will have to clean away
    /// again.
    /// </returns>
    public static (string Directory, ReleaseSignature.Content Release, bool Temporary) OpenPackage(
        string package, byte[] publicKey, string? workFolder = null )
    {
        // A path that is not a file is taken as an already open folder, and this call never
        // deletes it.
        var temporary = false;
        var directory = package;
        if ( File.Exists( package ) )
        {
            // A new Guid in "N" form per call keeps two calls from sharing an extraction folder.
            directory = Path.Combine(
                workFolder ?? Path.GetTempPath(),
                $"tfc-update-{Guid.NewGuid():N}" );
            Directory.CreateDirectory( directory );
            ZipFile.ExtractToDirectory( package, directory );
            temporary = true;
        }

        try
        {
            var release = ReleaseSignature.Verify( directory, publicKey );
            // Checked after the signature: a signed package without an "app" folder is still
            // rejected, as "format".
            if ( !Directory.Exists( Path.Combine( directory, "app" ) ) )
                throw new SignatureException( "format" );
            return ( directory, release, temporary );
        }
        catch
        {
            // Only a folder this call made is removed, and only on failure. On success the caller
            // owns the temporary folder and must delete it.
            if ( temporary )
                Directory.Delete( directory, true );
            throw;
        }
    }

    /// <summary>
    /// What would hold this release back, without changing anything: the
    /// channel the license was issued for, its expiry, its holder, a release
    /// older than the installed one. The installed version and the license
    /// are read for it.
    /// </summary>
    public async Task<( string Installed, List<UpdateProblem> Problems )> CheckAsync(
        ReleaseSignature.Content release, string packageDirectory, CancellationToken cancellationToken)
    {
        // Only reads state. Nothing is stopped or written here.
        var installed = _deployment.InstalledVersion();
        var license = await new Installation( _deployment.Configuration ).LicenseAsync( cancellationToken );
        var plugins = _deployment.KeptPlugins( packageDirectory );
        return ( installed, UpdateCheck.Check( installed, release.Release, license, plugins ) );
    }

    /// <summary>
    /// The updater that shipped with the release. It is put aside, not used
    /// in place – this process still is it. Only when the release finished does
    /// <see cref="SelfUpdate.ApplyAsync"/> bring it in; until then the old one
    /// stays as it is.
    /// </summary>
    private void StageUpdater( string package )
    {
        try
        {
            // Only IO and access errors are tolerated here; any other exception leaves this
            // method.
            SelfUpdate.Stage( package, _deployment.Root );
        }
        catch ( Exception ex ) when ( ex is IOException or UnauthorizedAccessException )
        {
            // The update itself has been done and works; only its tool is one
            // update behind.
            Log( $"  ! the updater of the release could not be put aside: {ex.Message}" );
        }
    }

    /// <summary>
    /// Starts the application once more for an update that is given up on
    /// before it touched anything – so a failed check or signature does not
    /// leave the service down.
    /// </summary>
    private async Task StartAgainAsync()
    {
        try
        {
            // CancellationToken.None keeps a cancelled update from also skipping the restart.
            await _deployment.StartAsync( CancellationToken.None );
            Log( _deployment.Managed
                ? "Nothing was replaced – the application started again."
                : "Nothing was replaced – start the application again." );
        }
        catch ( Exception ex )
        {
            // The failure is logged and not rethrown, so the caller's own error stays the one that
            // surfaces.
            Log( $"✗ The application did not start again: {ex.Message}" );
        }
    }

    private async Task FinishAsync(
        Installation installation, Backups backups, string backup,
        string installed, string target, CancellationToken cancellationToken)
    {
        // The staged updater comes in last, after the finish is logged. An exception before that
        // leaves it staged, not applied.
        await installation.ClearMaintenanceAsync( cancellationToken );
        // Prune returns the paths it deleted, keeping _options.Keep copies.
        foreach ( var removed in backups.Prune( _options.Keep ) )
            Log( $"  older copy removed: {Path.GetFileName( removed )}" );
        Log( $"Updated {installed} → {target}. The copy: {backup}" );
        await installation.LogAsync(
            SystemLogLevel.Information, SystemLogKind.Update,
            "Log.updater.finished", $"Update {installed} → {target} finished", installed, target );

        await SelfUpdate.ApplyAsync( _deployment.Root, _commands ?? new CommandRunner(), Log, cancellationToken );
    }

    /// <summary>
    /// Brings the version's databases up to the release's schema – and shows
    /// only the last of its lines that speak of a migration.
    /// </summary>
    private async Task MigrateAsync( CancellationToken cancellationToken )
    {
        var output = await _deployment.MigrateAsync( cancellationToken );
        // TrimEntries also strips a trailing '\r', so CRLF output splits as cleanly as LF.
        var report = output
            .Split( '\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries )
            .Where( l => l.Contains( "migration", StringComparison.OrdinalIgnoreCase ) );
        // At most 20 matching lines are shown, the latest ones.
        foreach ( var line in report.TakeLast( 20 ) )
            Log( $"  {line}" );
    }

    /// <summary>
    /// Every call passes CancellationToken.None: a rollback that starts after a cancellation still
    /// runs to the end.
    /// </summary>
    private async Task RollBackAsync(
        Installation installation, Backups? backups, string? backup, IDisposable? page)
    {
        Log( "Rolling back …" );
        Step( "rollback" );
        // Whatever the scratch folders held is discarded first in every case –
        // a pending updater of a release that never got running must not be
        // brought in afterwards.
        SelfUpdate.Discard( _deployment.Root );
        try
        {
            await _deployment.StopAsync( CancellationToken.None );

            // Files come back first, databases after: the other way round an
            // old application would start on a schema of the new version –
            // which is exactly what this restore has to undo.
            if ( _deployment.HasPrevious )
            {
                await _deployment.RestoreAsync( CancellationToken.None );
                Log( "  previous files back." );
            }

            // A non-null backup requires non-null backups; callers must pass both together.
            if ( backup != null )
            {
                await backups!.RestoreAsync(
                    backup, await installation.DatabasesAsync( CancellationToken.None ),
                    Log, CancellationToken.None );
                Log( "  databases restored from the copy." );
            }

            // The page goes before the start. Setting it to null keeps the finally block from
            // disposing it twice.
            page?.Dispose();
            page = null;
            await _deployment.StartAsync( CancellationToken.None );
            Log( _deployment.Managed
                ? "  the previous version started."
                : $"  start the previous version of the application now." );
            await installation.LogAsync(
                SystemLogLevel.Warning, SystemLogKind.Update,
                "Log.updater.rolled_back", "The update was rolled back", backup ?? "-" );
        }
        catch ( Exception ex )
        {
            // Any failure is swallowed here. The hand command is offered only when there is a copy
            // to name.
            Log( $"✗ The rollback failed: {ex.Message}" +
                 ( backup == null ? "" : $" – restore by hand: tfc-update rollback --root {_deployment.Root} --backup \"{backup}\"" ) );
        }
        finally
        {
            page?.Dispose();
        }
    }

    /// <summary>
    /// Takes back an update that was cut off between parts it could not make
    /// together – files put on one version and databases left on another is a
    /// machine that only starts for one part of itself. A log that is too old,
    /// or an application that already works, leaves everything untouched.
    /// </summary>
    public static async Task<bool?> RecoverAsync(
        string root, Func<IDeployment> open, UpdateOptions options, Action<string> log, CancellationToken cancellationToken)
    {
        // Another process already there does not own the log either – asking
        // its status answer would put its update into question.
        using var only = InstallationLock.Take( root );
        // Returns null when there is no journal, false when it is left alone, and true when rolled
        // back.
        var journal = UpdateJournal.Read( root );
        if ( journal == null )
            return null;
        log( $"An update {journal.From} → {journal.To} of {journal.At:g} was cut off ({journal.Stage})." );

        // The staged updater is part of what the files would come back to –
        // and of what must not still be there when this one staged another
        // one for the rollback.
        SelfUpdate.Discard( root );
        var deployment = open();
        // Compared in local time against the journal's stamp.
        var stale = DateTimeOffset.Now - journal.At > UpdateJournal.Lifetime;
        // Only a fresh journal gets a health check. A non-null answer from HealthAsync counts as a
        // working application.
        if ( !stale )
            stale = await deployment.HealthAsync( cancellationToken ) != null;
        if ( stale )
        {
            log( "It is too old or the application works – nothing is changed; check the version and, if needed, tfc-update rollback." );
            // The journal is dropped here too, so a later run does not ask again.
            UpdateJournal.Delete( root );
            return false;
        }

        // A cut-off in Checking had replaced nothing, so there is nothing to stop or restore.
        if ( journal.Stage != UpdateStage.Checking )
        {
            await deployment.StopAsync( cancellationToken );
            if ( deployment.HasPrevious )
            {
                await deployment.RestoreAsync( cancellationToken );
                log( "  previous files back." );
            }
            // Opened again so the configuration and tools below are those of the restored files.
            deployment = open();
        }

        var installation = new Installation( deployment.Configuration );
        // Databases come back only for a cut-off while Migrating with a recorded copy. Other
        // stages leave them as they are.
        if ( journal is { Stage: UpdateStage.Migrating, Backup: { } backup } )
        {
            await new Backups( BackupFolders.Of( deployment, options.BackupsFolder ), deployment.Tools )
                .RestoreAsync( backup, await installation.DatabasesAsync( cancellationToken ), log, cancellationToken );
            log( "  databases restored from the copy." );
        }

        await deployment.StartAsync( cancellationToken );
        // Deleted only after the start worked. A failure before this keeps the journal for the
        // next run.
        UpdateJournal.Delete( root );
        log( $"  the version {journal.From} started." );
        await installation.LogAsync(
            SystemLogLevel.Warning, SystemLogKind.Update,
            "Log.updater.recovered", $"The update {journal.From} → {journal.To} was cut off and rolled back",
            journal.From, journal.To );
        return true;
    }


    /// <summary>
    /// The update itself (<c>tfc-update update</c>, and the agent promoting its trial): the package
    /// is opened and checked while the application still runs; then it is stopped and copied, the
    /// release swapped in and migrated, and the application started and waited for. Once anything
    /// is replaced a failure rolls back; the journal covers a process that dies meanwhile.
    /// </summary>
    /// <returns>0 when updated, 2 when the check holds the release back, 1 when it failed.</returns>
    public async Task<int> RunAsync( CancellationToken cancellationToken )
    {
        var root = _deployment.Root;
        using var only = InstallationLock.Take( root );
        Step( "check" );
        var package = _options.FromTrial ? TrialPackage() : _options.Package;
        if ( !_options.FromTrial )
            WarnAboutTrial( package );

        // An unsigned or altered package stops here, before anything is touched.
        var (directory, release, temporary) = OpenPackage( package, _publicKey, _options.WorkFolder );
        try
        {
            var target = release.Release.Version;
            Log( $"Package {target} ({release.Release.Channel}, {release.Release.ReleasedAt:yyyy-MM-dd}) – signature OK." );
            var (installed, found) = await CheckAsync( release, directory, cancellationToken );
            var problems = found.Where( ForceChannelSatisfied ).ToList();
            _options.Watcher?.Problems?.Invoke( problems );
            if ( problems.Count > 0 )
            {
                problems.ForEach( p => Log( "  ✗ " + p.Message ) );
                Log( "Nothing was changed." );
                return 2;
            }

            // A Docker image is built while the old version still serves.
            Step( "prepare" );
            await _deployment.PrepareAsync( release, directory, Log, cancellationToken );

            var installation = new Installation( _deployment.Configuration );
            var backups = CreateBackups();
            var journal = new UpdateJournal( installed, target, UpdateStage.Checking, DateTimeOffset.Now );
            journal.Write( root );

            IDisposable? page = null;
            string backup;
            try
            {
                Step( "stop" );
                Log( $"Stopping {installed} …" );
                await _deployment.StopAsync( cancellationToken );
                page = _deployment.Page( target, Log );
                Step( "backup" );
                Log( "Copy of the databases …" );
                backup = await backups.CreateAsync(
                    installed, target, await installation.DatabasesAsync( cancellationToken ), Log, cancellationToken );
                // The files of an older release go before the journal says Stopped, so neither a
                // rollback nor a recovery takes them for the ones this update replaces.
                await _deployment.DropPreviousAsync( cancellationToken );
            }
            catch ( Exception ex )
            {
                // Nothing was replaced yet: the application only has to run again.
                Log( $"✗ {ex.Message}" );
                page?.Dispose();
                await StartAgainAsync();
                UpdateJournal.Delete( root );
                return 1;
            }

            try
            {
                Step( "swap" );
                Log( $"{installed} → {target} …" );
                ( journal = journal with { Stage = UpdateStage.Stopped, Backup = backup } ).Write( root );
                await _deployment.SwapAsync( release, directory, Log, cancellationToken );
                ( journal = journal with { Stage = UpdateStage.Swapped } ).Write( root );
                StageUpdater( directory );

                Step( "migrate" );
                Log( "Migrations …" );
                ( journal = journal with { Stage = UpdateStage.Migrating } ).Write( root );
                await MigrateAsync( cancellationToken );

                Step( "start" );
                page?.Dispose();
                page = null;
                await _deployment.StartAsync( cancellationToken );
                if ( _deployment.Managed )
                {
                    var health = await Deployments.WaitForAsync( _deployment.HealthAsync, target,
                                     TimeSpan.FromSeconds( _options.HealthSeconds ), cancellationToken )
                                 ?? throw new InvalidOperationException(
                                     $"The version {target} did not answer as healthy within {_options.HealthSeconds} s." );
                    Log( $"  healthy: {health.Version}, {health.Plugins} plugin(s)" +
                         ( health.Failed is { Count: > 0 } failed ? ", failed: " + string.Join( ", ", failed ) : "" ) + "." );
                }
                else
                    Log( $"  start the application ({target}) now." );
            }
            catch ( Exception ex )
            {
                Log( $"✗ {ex.Message}" );
                // The databases come back only once the migrations may have touched them.
                await RollBackAsync( installation, backups,
                    journal.Stage == UpdateStage.Migrating ? backup : null, page );
                UpdateJournal.Delete( root );
                return 1;
            }

            UpdateJournal.Delete( root );
            Step( "finish" );
            await FinishAsync( installation, backups, backup, installed, target, cancellationToken );
            return 0;
        }
        finally
        {
            if ( temporary )
                Directory.Delete( directory, true );
        }
    }

    /// <summary>
    /// The package of the running trial – only while the trial still runs
    /// and its package is the same one that was tried.
    /// </summary>
    private string TrialPackage()
    {
        var trials = new TrialPaths( _deployment.Root );
        var state = TrialState.Read( trials )
            ?? throw new InvalidOperationException( "There is no trial – start it first, or name the package." );
        if ( state.Status != TrialStatus.Running )
            throw new InvalidOperationException( $"The trial of {state.Version} is not running ({state.Status})." );
        // The hash stops a package swapped after the trial from being used as the tried one.
        if ( TrialPaths.Hash( trials.Package ) != state.PackageHash )
            throw new InvalidOperationException( "The package of the trial changed since it was tried." );

        return trials.Package;
    }

    /// <summary>
    /// Says out loud when the package in hand is not the one tried on the
    /// copy.
    /// </summary>
    private void WarnAboutTrial(string package)
    {
        var state = TrialState.Read( new TrialPaths( _deployment.Root ) );
        if ( state is { Status: TrialStatus.Running }
            && ( !File.Exists( package ) || TrialPaths.Hash( package ) != state.PackageHash ) )
        {
            Log( $"  ! the trial runs another package ({state.Version}) – this one was not tried on the copy." );
        }
    }

    /// <summary>
    /// Backup from the command line – the job a scheduled task runs: there is
    /// nothing to ask and nothing to show; the result is the log entry and the
    /// exit code, and a failure says so out loud.
    /// </summary>
    public async Task<int> BackupAsync(
        int? daily, int? weekly, CancellationToken cancellationToken)
    {
        // Null counts leave the daily and weekly numbers to BackupFolders.Rotation.
        var (keepDaily, keepWeekly) = BackupFolders.Rotation( _deployment, daily, weekly );
        var installation = new Installation( _deployment.Configuration );
        var backups = CreateBackups();
        try
        {
            var (copy, removed) = await backups.CreateScheduledAsync(
                _deployment.InstalledVersion(), await installation.DatabasesAsync( cancellationToken ),
                keepDaily, keepWeekly, Log, cancellationToken );
            Log( $"Copy {copy} done; {removed.Count} older removed." );
            return 0;
        }
        catch ( Exception ex ) when ( ex is PrileNix.Domain.DomainException or IOException or Npgsql.NpgsqlException or InvalidOperationException )
        {
            Log( $"✗ The copy failed: {ex.Message}" );
            await installation.LogAsync(
                SystemLogLevel.Error, SystemLogKind.Update,
                "Log.updater.backup_failed", $"The scheduled copy failed: {ex.Message}", ex.Message );
            return 1;
        }
    }

    /// <summary>
    /// Rolls back to a copy by hand. Without a folder it takes the first copy All() lists.
    /// </summary>
    public async Task<int> RollBackByHandAsync(
        string? backupDirectory, CancellationToken cancellationToken)
    {
        // The lock is held for the whole rollback, through the restart.
        using var only = InstallationLock.Take( _deployment.Root );
        var installation = new Installation( _deployment.Configuration );
        var backups = CreateBackups();
        var backup = backupDirectory
                     ?? backups.All().FirstOrDefault()
                     ?? throw new InvalidOperationException( "No copy found." );
        var manifest = Backups.Read( backup );
        Log( $"Rollback to {manifest.From} from the copy {Path.GetFileName( backup )} ({manifest.At:g})." );

        await _deployment.StopAsync( cancellationToken );
        // Files come back only when the previous version is the one the copy came from. Otherwise
        // only the databases are restored.
        if ( _deployment.PreviousVersion() == manifest.From )
        {
            await _deployment.RestoreAsync( cancellationToken );
            Log( "  previous files back." );
        }

        await backups.RestoreAsync(
            backup, await installation.DatabasesAsync( cancellationToken ), Log, cancellationToken );
        await _deployment.StartAsync( cancellationToken );
        await installation.LogAsync(
            SystemLogLevel.Warning, SystemLogKind.Update,
            "Log.updater.rolled_back", "The update was rolled back", backup );
        Log( "Done." );
        return 0;
    }
}
