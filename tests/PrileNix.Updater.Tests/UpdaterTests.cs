/*
 * Runs the tfc-update tool's verbs through Program.Main against a fresh FilesInstall per test and
 * checks the exit code, captured output and the state left in folders and databases. Some tests
 * drive library types such as Agent, CommandRunner, TrialConfiguration and TrialDatabases
 * directly. Each test class instance owns its own install, so databases and folders are dropped
 * after every test.
 */
using System.Text.Json.Nodes;
using PrileNix.Contracts.Plugins;
using PrileNix.Contracts.Updates;
using PrileNix.Infrastructure.Installation;
using PrileNix.Licensing;

[assembly: CollectionBehavior(DisableTestParallelization = true)]   // the tests take over the console

namespace PrileNix.Updater.Tests;

/// <summary>tfc-update's verbs through its own Main, on a Files install.</summary>
public sealed class UpdaterTests : IDisposable
{
    private readonly FilesInstall _install = new();

    public void Dispose() => _install.Dispose();

    /// <summary>
    /// Swaps the process-wide console writers for StringWriters around Main and restores them in
    /// finally, so a throwing verb still leaves the console as it was.
    /// </summary>
    private static async Task<(int Exit, string Out, string Error)> RunAsync(params string[] args)
    {
        var (output, error) = (new StringWriter(), new StringWriter());
        var (stdout, stderr) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            return (await Program.Main(args), output.ToString(), error.ToString());
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
    }

    [Fact]
    public async Task Version_prints_the_updaters_version()
    {
        var (exit, output, _) = await RunAsync("version");
        Assert.Equal(0, exit);
        // The whole trimmed stdout must parse as one semantic version; the output is the assertion
        // message when it does not.
        Assert.True(SemanticVersion.TryParse(output.Trim(), out _), output);
    }

    [Fact]
    public async Task Backup_dumps_every_database_of_the_installation()
    {
        await _install.CreateDatabasesAsync();

        var (exit, output, error) = await RunAsync("backup", "--root", _install.Root);

        Assert.True(exit == 0, output + error);
        // Exactly one copy must appear under the scheduled folder, since the backup folder starts
        // empty.
        var copy = Assert.Single(Directory.GetDirectories(Path.Combine(_install.Backups, Backups.ScheduledFolder)));
        var manifest = Backups.Read(copy);
        // Without an update, the manifest's From and To both equal the version read from the
        // installed Contracts DLL.
        Assert.Equal((_install.Version, _install.Version), (manifest.From, manifest.To));
        // Order matters: the system database is listed before the main one.
        Assert.Equal(["system", "main"], manifest.Databases.Select(d => d.Key));
        Assert.All(manifest.Databases, d => Assert.True(new FileInfo(Path.Combine(copy, d.File)).Length > 0));
    }

    [Fact]
    public async Task Rollback_restores_the_databases_of_a_copy()
    {
        await _install.CreateDatabasesAsync();
        // The value 5 is taken before the backup and changed to 7 after it, so reading 5 back
        // shows the rollback restored the dump and did not just keep the live data.
        _install.Query(_install.Database, "CREATE TABLE stock (quantity int); INSERT INTO stock VALUES (5);");
        Assert.Equal(0, (await RunAsync("backup", "--root", _install.Root)).Exit);
        var copy = Directory.GetDirectories(Path.Combine(_install.Backups, Backups.ScheduledFolder)).Single();
        _install.Query(_install.Database, "UPDATE stock SET quantity = 7; CREATE TABLE added (id int);");

        var (exit, output, error) = await RunAsync("rollback", "--root", _install.Root, "--backup", copy);

        Assert.True(exit == 0, output + error);
        Assert.Equal(5, _install.Query(_install.Database, "SELECT quantity FROM stock"));
        // to_regclass returns NULL for a missing table, so true means the table made after the
        // backup is gone.
        Assert.Equal(true, _install.Query(_install.Database, "SELECT to_regclass('public.added') IS NULL"));
        // The system database came back whole: the rollback wrote its entry into the system log.
        Assert.Equal(1L, _install.Query(_install.SystemDatabase,
            """SELECT count(*) FROM system.logs WHERE "MessageKey" = 'Log.updater.rolled_back'"""));
    }

    [Fact]
    public async Task Agent_carries_out_a_request_file_and_writes_its_state()
    {
        var exchange = new UpdateExchange(Path.Combine(_install.Root, "agent"));
        var request = new UpdateRequest(Guid.NewGuid(), UpdateAction.Check, "operator", DateTimeOffset.UtcNow);
        Assert.True(exchange.TryWriteRequest(request));
        // The unsigned zip is moved into the agent's package slot, so the Check request has a
        // package to verify and refuse.
        File.Move(_install.UnsignedPackage(), exchange.PackageFile);

        // What `agent run` keeps running as a service.
        using var stop = new CancellationTokenSource();
        var agent = new Agent(new UpdateOptions("", _install.Root), PublisherKey.Bytes);
        var run = agent.RunAsync(stop.Token);
        UpdateAgentStateDto? state = null;
        // Done needs the state to report this request's job and a status other than Running; a
        // state from an earlier job or an unfinished one keeps the loop going.
        bool Done() => state?.Job is { } job && job.Id == request.Id && job.Status != UpdateJobStatus.Running;
        // Up to 300 polls 100 ms apart, about 30 seconds, before the agent is stopped and the
        // state is asserted as last read.
        for (var wait = 0; wait < 300 && !Done(); wait++)
        {
            await Task.Delay(100);
            state = exchange.ReadState();
        }
        stop.Cancel();
        // Awaiting the run task after cancelling means the agent has stopped before its folders
        // are checked.
        await run;

        Assert.NotNull(state?.Job);
        Assert.Equal(request.Id, state.Job.Id);
        Assert.Equal(UpdateJobStatus.Failed, state.Job.Status);
        Assert.Equal("The package is not a valid signed release (unsigned).", state.Job.Error);
        Assert.Equal("not_signed", Assert.Single(state.Job.Problems).Code);
        Assert.Equal(_install.Version, state.InstalledVersion);
        Assert.Null(state.Package);
        // After the failed job the request file, inbox and work folder are all empty, and no
        // package is reported.
        Assert.False(File.Exists(exchange.RequestFile));
        Assert.Empty(Directory.GetFiles(exchange.Inbox));
        Assert.Empty(Directory.GetFileSystemEntries(exchange.Work));
    }

    [Fact]
    public async Task A_cancelled_command_stops_its_process()
    {
        var finished = Path.Combine(_install.Root, "finished");
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));

        // The token fires at 500 ms, well before the shell's 2-second sleep ends.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            new CommandRunner().RunAsync("sh", ["-c", $"sleep 2; touch '{finished}'"], cancellationToken: cancel.Token));

        // Waiting 3 seconds passes the point where the sleep would have ended, so a missing file
        // shows the shell process was stopped, not only abandoned.
        await Task.Delay(TimeSpan.FromSeconds(3));
        Assert.False(File.Exists(finished));
    }

    [Fact]
    public void Trial_settings_replace_the_logging_and_Kestrel_sections_written_in_another_case()
    {
        var trial = new TrialSettings("99.0.0", DateTimeOffset.Now, DateTimeOffset.Now.AddDays(30), "trial_system", "", 5081, 5082,
            "", "", Path.Combine(_install.Root, "files"), Path.Combine(_install.Root, "logs"), "key");

        // The input uses lower-case section names, so the output must replace them instead of
        // adding capitalised duplicates.
        var settings = TrialConfiguration.Build("""
            { "serilog": { "MinimumLevel": "Debug" }, "kestrel": { "Endpoints": { "Http": { "Url": "http://0.0.0.0:80" } } } }
            """, trial);

        var root = JsonNode.Parse(settings.Content)!.AsObject();
        // Exactly one Serilog and one Kestrel key may remain, in that order and with that casing.
        Assert.Equal(["Serilog", "Kestrel"], root.Select(p => p.Key).Where(k => k.ToLowerInvariant() is "serilog" or "kestrel"));
        Assert.Equal("http://0.0.0.0:5081", (string?)root["Kestrel"]!["Endpoints"]!["Http"]!["Url"]);
    }

    [Fact]
    public async Task Trial_remove_drops_the_copies_and_the_trial_folder()
    {
        // The trial as `trial start` leaves it: the copies of the databases, the state, the app and data folders.
        await _install.CreateDatabasesAsync();
        var deployment = Deployments.Open(new UpdateOptions("", _install.Root), PublisherKey.Bytes, new CommandRunner());
        var databases = new TrialDatabases(new Installation(deployment.Configuration).System, deployment.Tools);
        var plan = await databases.PlanAsync(null, CancellationToken.None);
        await databases.CopyAsync(plan, "99.0.0", _ => { }, CancellationToken.None);
        var paths = new TrialPaths(_install.Root);
        // The state written here names the system copy and the copy plan, which trial remove reads
        // to find the databases to drop.
        new TrialState("99.0.0", "", TrialStatus.Running, DateTimeOffset.Now, DateTimeOffset.Now.AddDays(30), databases.SystemCopy, plan) { Port = 5081 }.Write(paths);
        Directory.CreateDirectory(paths.App);
        Directory.CreateDirectory(Path.Combine(paths.Data, "files"));

        var (exit, output, error) = await RunAsync("trial", "remove", "--root", _install.Root);

        Assert.True(exit == 0, output + error);
        Assert.False(Directory.Exists(paths.Folder));
        // ExistingAsync against the same plan lists the copies still present; an empty result
        // means every copied database was dropped.
        Assert.Empty(await databases.ExistingAsync(plan, CancellationToken.None));
    }

    [Theory]
    [InlineData("update")]
    [InlineData("trial", "start")]
    public async Task Unsigned_package_is_refused_at_the_signature_check(params string[] verb)
    {
        var package = _install.UnsignedPackage();

        // The same check runs for the update verb and for trial start, with the root and package
        // options after the verb.
        var (exit, _, error) = await RunAsync([.. verb, "--root", _install.Root, "--package", package]);

        Assert.Equal(1, exit);
        Assert.Contains("The package is not a valid signed release (unsigned).", error);
        // The app folder still holds only its two files, and there is no app.previous, no trial
        // folder and no backup, so the signature refusal comes before any backup, app swap or
        // trial setup.
        Assert.Equal(["PrileNix.Contracts.dll", "appsettings.json"],
            Directory.GetFiles(_install.App).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        Assert.False(Directory.Exists(Path.Combine(_install.Root, "app.previous")));
        Assert.False(Directory.Exists(Path.Combine(_install.Root, "trial")));
        Assert.Empty(Directory.GetFileSystemEntries(_install.Backups));
    }
}
