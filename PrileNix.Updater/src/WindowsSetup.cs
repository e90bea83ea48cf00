/*
 * Installs the program on Windows from a release package and an answers object, and removes such
 * an installation again. RunAsync follows one fixed order. It passes the package to
 * ReleaseSignature.Verify, then creates the folders and copies the files. It either unpacks and
 * registers a private PostgreSQL cluster or builds a connection string for a given server. It
 * writes the production settings and folder permissions and runs the program itself with --check
 * and --migrate. It then creates the service, firewall rule, backup task and update agent, starts
 * the service and waits for its health answer. Windows tools go through the injected command
 * runner. The setup.json written at the end is what RemoveAsync reads to know what to take down.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Npgsql;
using PrileNix.Contracts.Branding;
using PrileNix.Infrastructure.Installation;
using PrileNix.Licensing;

namespace PrileNix.Updater;

/// <summary>
/// Installation of the program for Windows: laying out the folders, optionally its own PostgreSQL, the settings, the service,
/// the agent for updates, the daily copies, the firewall for the local network. The same one for the ready database and for
/// the private one; automatable with an answers file – without a question.
/// </summary>
public sealed class WindowsSetup(SetupAnswers answers, ICommandRunner commands, Action<string> log)
{
    /// <summary>Options of the answers files.</summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    /// <summary>
    /// Well-known SIDs for LocalSystem, the built-in Administrators group and NetworkService; the
    /// leading asterisk makes icacls read the value as a SID rather than an account name, so it
    /// does not depend on localized account names.
    /// </summary>
    private const string SystemSid = "*S-1-5-18";
    private const string AdministratorsSid = "*S-1-5-32-544";
    private const string NetworkServiceSid = "*S-1-5-20";
    /// <summary>
    /// Login role created in the private cluster and used in its connection string; it goes
    /// unquoted into CREATE ROLE, so it has to stay a plain lowercase identifier.
    /// </summary>
    private const string AppRole = "prilenix";

    private SetupAnswers answers = answers;
    private ICommandRunner commands = commands;
    private Action<string> log = log;
    /// <summary>
    /// Set only when MigrateAsync created the first company; the final message then leaves out the
    /// pointer to the operator panel.
    /// </summary>
    private bool _companyReady;

    /// <summary>Installation folder.</summary>
    public string Root { get; } = Path.GetFullPath(Required(answers.Root, nameof(answers.Root)));

    /// <summary>The program itself – updated this way.</summary>
    public string App => Path.Combine(Root, "app");

    /// <summary>Data folder.</summary>
    public string Data { get; } = Path.GetFullPath(Required(answers.Data, nameof(answers.Data)));

    /// <summary>Folder of the copies.</summary>
    public string Backups { get; } = Path.GetFullPath(Required(answers.Backups, nameof(answers.Backups)));

    /// <summary>The service of the private database – dependent on the program's.</summary>
    public string PostgresService => answers.ServiceName + "-PostgreSQL";

    /// <summary>Data folder of the private database.</summary>
    public string PgData => Path.Combine(Data, "pgdata");

    /// <summary>Folder of the tools of the private database – the copies are made with them.</summary>
    public string PgBin => Path.Combine(Root, "pgsql", "bin");

    /// <summary>Name of the task of the daily copies.</summary>
    public string BackupTask => answers.Brand + " backup";

    /// <summary>Reading the answers file.</summary>
    public static SetupAnswers ReadAnswers(string file) =>
        JsonSerializer.Deserialize<SetupAnswers>(File.ReadAllText(file), Json)
        ?? throw new InvalidDataException("The answers are empty.");

    /// <summary>
    /// Checking the database: the same diagnosis as in the program (InstallationCheck) against the connection of the given
    /// database. Returns an exit code: 0 – the database answers and the schema is ready, 1 – not.
    /// </summary>
    public static async Task<int> CheckDatabaseAsync(SetupDatabase database, Action<string> log, CancellationToken cancellationToken)
    {
        // The diagnosis reads the ConnectionStrings:Default key, so an in-memory configuration
        // holding just that key is enough to run it against the given database.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        { ["ConnectionStrings:Default"] = ConnectionString(database.Host, database.Port, database.Name, database.User, database.Password) }).Build();
        var result = await InstallationCheck.RunAsync(configuration, cancellationToken);
        foreach (var line in result.Lines)
        {
            log(line);
        }
        // Every line of the result is logged whatever the outcome; only the Ok flag decides
        // between exit code 0 and 1.
        return result.Ok ? 0 : 1;
    }

    /// <summary>The whole installation.</summary>
    public async Task<int> RunAsync(CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new InvalidOperationException("tfc-update setup installs on Windows; on Linux use install.sh.");
        }

        // An existing app folder marks an installed system; stopping here keeps an install from
        // overwriting it.
        if (Directory.Exists(App))
        {
            throw new InvalidOperationException($"{App} exists – this is an installed system; it is updated, not installed again.");
        }

        // The package path is required and made absolute before verification, so the signature
        // check and the later copies see the same folder.
        var package = Path.GetFullPath(Required(answers.Package, nameof(answers.Package)));
        // Verification runs before anything is written to disk; its version is logged here and
        // later handed to the health wait.
        var release = ReleaseSignature.Verify(package, PublisherKey.Bytes);
        log($"{answers.Brand} {release.Release.Version}: installation in {Root}, data in {Data}, copies in {Backups}.");

        // Folders must exist first: CopyFiles writes into Root\license, and the private database
        // puts its temporary password file in Data.
        Folders();
        CopyFiles(package);

        string connection;
        // Stays null for an external server; WriteSettingsAsync then writes an empty PgToolsPath.
        string? pgTools = null;
        if (answers.Database.IsPrivate)
        {
            (connection, pgTools) = await PrivatePostgresAsync(cancellationToken);
        }
        else
        {
            connection = ConnectionString(answers.Database.Host, answers.Database.Port, answers.Database.Name, answers.Database.User, answers.Database.Password);
        }

        // The wanted port moves up to the first one nothing listens on; e.g. with 5080 and 5081
        // taken, the program gets 5082.
        var port = FreePort(answers.Port);
        if (port != answers.Port)
        {
            log($"  port {answers.Port} is taken – the program listens on {port}.");
        }
        // The settings are written before the first run of the program, because --check and
        // --migrate run in the Production environment from the App folder and need the connection
        // string.
        await WriteSettingsAsync(connection, pgTools, port, cancellationToken);
        // A non-zero exit from --check aborts the installation with this message before any
        // migration runs.
        await HostAsync(new[] { "--check" }, "The database server is not ready", cancellationToken);

        log("Migrating the databases …");
        await MigrateAsync(cancellationToken);
        // The service is only created here; it is started further down, after the firewall rule,
        // the backup task and the agent are in place.
        await ServiceAsync(cancellationToken);

        if (IsLan)
        {
            // Any rule with the brand's name is deleted first, so the add below leaves a single
            // rule for the current port even on a repeated run.
            await commands.RunAsync("netsh", new[] { "advfirewall", "firewall", "delete", "rule", $"name={answers.Brand}" }, new CommandOptions(true, null, null, null, null), cancellationToken);
            await commands.RunAsync("netsh", new[] { "advfirewall", "firewall", "add", "rule", $"name={answers.Brand}", "dir=in", "action=allow", "protocol=TCP", $"localport={port}" }, cancellationToken: cancellationToken);
            log($"  firewall: port {port} open in the local network.");
        }

        await BackupTaskAsync(cancellationToken);

        // Built once and shared by the agent installation and the optional test copy, pointing
        // both at Root and the chosen service name.
        var agent = new UpdateOptions("", Root, "Production", answers.ServiceName, null, null, 3, false, 180);
        try
        {
            // Only InvalidOperationException is caught: a failed agent setup is logged and
            // skipped, since the program itself is already installed.
            await new AgentService(agent, commands).InstallAsync(log, cancellationToken);
        }
        catch (InvalidOperationException failure)
        {
            log("  ! the update agent was not set up – updates only with Setup.exe or tfc-update: " + failure.Message);
        }

        await new ServiceControl(answers.ServiceName, commands).StartAsync(cancellationToken);
        // Waiting until the program answers with the installed version.
        var local = $"http://localhost:{port}";
        // Health is polled at the local address, with the verified version and a three-minute
        // limit; a null result makes setup fail with a pointer to the logs folder.
        var ready = await Deployments.WaitForAsync(ct => Health.ReadAsync(local, ct), release.Release.Version, TimeSpan.FromMinutes(3), cancellationToken);
        if (ready is null)
        {
            throw new InvalidOperationException($"The program did not answer at {local}/health – see {Path.Combine(Data, "logs")}.");
        }

        // In LAN mode the address uses the host name so other computers can reach it; otherwise it
        // is the localhost URL.
        var address = IsLan ? $"http://{Dns.GetHostName()}:{port}" : local;
        // RemoveAsync later reads this state; PostgresService is stored only for a private
        // database, so removal knows whether there is a second service to delete.
        var state = new SetupState(answers.Brand, answers.ServiceName, Data, Backups, port, IsLan ? "lan" : "local", address, answers.Database.IsPrivate ? PostgresService : null, release.Release.Version);
        await File.WriteAllTextAsync(Path.Combine(Root, "setup.json"), JsonSerializer.Serialize(state, Json), cancellationToken);

        if (answers.TestBackup)
        {
            log("Test copy …");
            // The test copy uses the shared agent options; exit code 0 counts as working, anything
            // else only logs a warning and setup still succeeds.
            var code = await new Updater(agent, PublisherKey.Bytes, commands, null).BackupAsync(null, null, cancellationToken);
            log(code == 0 ? "  the copies work (" + Backups + ")." : "  ! the test copy failed – check the folder of the copies in the program.");
        }

        log($"Ready: {address}" + (_companyReady ? "." : "/operator (the operator panel)."));
        return 0;
    }

    /// <summary>
    /// Any value other than lan, compared case-insensitively, means a local-only install: the
    /// program binds to localhost and no firewall rule is added.
    /// </summary>
    private bool IsLan => string.Equals(answers.Network, "lan", StringComparison.OrdinalIgnoreCase);

    /// <summary>Folders – root, data, copies.</summary>
    private void Folders()
    {
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(Data);
        Directory.CreateDirectory(Backups);
        // These are the subfolders that WriteSettingsAsync points DataProtection, Files and Logs
        // at; Root\license receives the license copied in CopyFiles.
        foreach (var sub in new[] { "keys", "files", "logs" })
        {
            Directory.CreateDirectory(Path.Combine(Data, sub));
        }
        Directory.CreateDirectory(Path.Combine(Root, "license"));
    }

    /// <summary>
    /// Permissions on a folder: only the system and the administrators, without inherited rights, plus the given further rules.
    /// </summary>
    private async Task ProtectAsync(string folder, CancellationToken cancellationToken, params string[] more)
    {
        // /inheritance:r drops inherited entries and /grant:r replaces the listed accounts'
        // entries. Afterwards only System, Administrators and the extra rules have access;
        // (OI)(CI)F gives full control inherited by files and subfolders.
        var rule = new List<string>(["/inheritance:r", "/grant:r", $"{SystemSid}:(OI)(CI)F", $"{AdministratorsSid}:(OI)(CI)F"]);
        rule.AddRange(more);
        await commands.RunAsync("icacls", [folder, .. rule], cancellationToken: cancellationToken);
    }

    /// <summary>The program itself with its release files, the launcher and the license.</summary>
    private void CopyFiles(string package)
    {
        log("Copying the program …");
        CopyFolder(Path.Combine(package, "app"), App);
        // The release manifest and its signature sit at the package root, outside the app folder
        // copied above, so they are copied next to the program separately.
        File.Copy(Path.Combine(package, "release.json"), Path.Combine(App, "release.json"), overwrite: true);
        File.Copy(Path.Combine(package, "release.sig"), Path.Combine(App, "release.sig"), overwrite: true);
        // The running updater copies itself into the installed updater folder, which the backup
        // task later runs. When it already runs from there, the copy is skipped, because the files
        // would be copied onto themselves.
        var installed = SelfUpdate.FolderOf(Root);
        if (!Same(AppContext.BaseDirectory, installed))
        {
            CopyFolder(AppContext.BaseDirectory, installed);
        }
        // The license is optional; with no path, the settings still name the fixed license file,
        // which then does not exist.
        if (answers.License is { Length: > 0 } license)
        {
            File.Copy(license, Path.Combine(Root, "license", "license.tfclicense"), overwrite: true);
        }
    }

    /// <summary>The database of its own: unpacking, the own cluster, its own port, its own service.</summary>
    private async Task<(string Connection, string PgTools)> PrivatePostgresAsync(CancellationToken cancellationToken)
    {
        var package = answers.Database.PostgresZip;
        // The zip is checked before the old pgsql folder is deleted, so a missing package changes
        // nothing on disk.
        if (package is not { Length: > 0 } || !File.Exists(package))
        {
            throw new InvalidOperationException("The PostgreSQL package (Database.PostgresZip) is missing.");
        }

        log("PostgreSQL: unpacking …");
        var pgsql = Path.Combine(Root, "pgsql");
        // A leftover pgsql folder is removed so the extracted tools come only from this package.
        if (Directory.Exists(pgsql))
        {
            Directory.Delete(pgsql, recursive: true);
        }
        using (var archive = ZipFile.OpenRead(package))
        {
            foreach (var entry in archive.Entries)
            {
                // Separators are normalised so the prefix filters and the path built below also
                // work for archives written with backslashes.
                var name = entry.FullName.Replace('\\', '/');
                // Only files under pgsql/ are taken. Directory entries end with '/' and are
                // skipped because each file creates its own directory.
                if (!name.StartsWith("pgsql/", StringComparison.OrdinalIgnoreCase) || name.EndsWith('/')
                    || name.Contains("/pgAdmin", StringComparison.OrdinalIgnoreCase) || name.StartsWith("pgsql/doc/", StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith("pgsql/symbols/", StringComparison.OrdinalIgnoreCase))
                {
                    continue;          // the administration, the help and the symbols of the debugging are no part of the database
                }
                // The resolved path must lie inside Root\pgsql; an entry such as pgsql/../x
                // resolves to Root\x and aborts the extraction.
                var target = Path.GetFullPath(Path.Combine(Root, name));
                if (!target.StartsWith(pgsql + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException($"{entry.FullName} lies outside the folder of PostgreSQL.");
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, overwrite: true);
            }
        }
        if (!File.Exists(Path.Combine(PgBin, "initdb.exe")))
        {
            throw new InvalidDataException("The PostgreSQL package has no pgsql\\bin\\initdb.exe.");
        }

        // initdb only initialises a missing or empty directory, so a non-empty pgdata is rejected
        // here with a clearer message than initdb would give.
        if (Directory.Exists(PgData) && Directory.EnumerateFileSystemEntries(PgData).Any())
        {
            throw new InvalidOperationException($"{PgData} is not empty – a database of an earlier installation? Choose another data folder or remove it.");
        }
        // Both passwords are fresh 32-character secrets. The superuser one is used only during
        // setup and never reaches the settings file.
        var adminPassword = Secret();
        var appPassword = Secret();

        Directory.CreateDirectory(PgData);
        // The superuser password reaches initdb through a randomly named temporary file in Data,
        // not the command line; finally deletes it even when initdb fails.
        var passwordFile = Path.Combine(Data, $"pg-{Guid.NewGuid():N}.tmp");
        await File.WriteAllTextAsync(passwordFile, adminPassword, cancellationToken);
        try
        {
            log("PostgreSQL: a new database cluster …");
            // The cluster requires scram-sha-256 for all connections, stores UTF8, and uses ICU
            // with the pl-PL locale as its collation provider, with C for the libc locale
            // settings.
            await commands.RunAsync(Path.Combine(PgBin, "initdb.exe"),
                ["-D", PgData, "-U", "postgres", "--auth=scram-sha-256", $"--pwfile={passwordFile}", "--encoding=UTF8", "--locale-provider=icu", "--icu-locale=pl-PL", "--locale=C"],
                cancellationToken: cancellationToken);
        }
        finally
        {
            File.Delete(passwordFile);
        }
        // The cluster port is searched from 5432 like the program's, so a PostgreSQL already
        // listening there is left alone.
        var port = FreePort(5432);
        // PostgreSQL takes the last value of a repeated parameter, so these appended lines
        // override the defaults initdb wrote; the server listens only on localhost.
        await File.AppendAllTextAsync(Path.Combine(PgData, "postgresql.conf"),
            $"""

            # {answers.Brand} installer
            port = {port}
            listen_addresses = 'localhost'

            """, cancellationToken);
        // The PostgreSQL service runs as NetworkService, which gets modify rights here; all other
        // inherited access is removed.
        await ProtectAsync(PgData, cancellationToken, $"{NetworkServiceSid}:(OI)(CI)M");

        // A service of the same name is unregistered first so a repeated setup can register it
        // again; -S auto makes it start with Windows.
        await commands.RunAsync(Path.Combine(PgBin, "pg_ctl.exe"), ["unregister", "-N", PostgresService], new CommandOptions(true, null, null, null, null), cancellationToken);
        await commands.RunAsync(Path.Combine(PgBin, "pg_ctl.exe"), ["register", "-N", PostgresService, "-U", @"NT AUTHORITY\NetworkService", "-D", PgData, "-S", "auto", "-w"], cancellationToken: cancellationToken);
        await commands.RunAsync("sc.exe", ["description", PostgresService, $"The database server of {answers.Brand}"], new CommandOptions(true, null, null, null, null), cancellationToken);
        await new ServiceControl(PostgresService, commands).StartAsync(cancellationToken);
        log($"PostgreSQL: the service {PostgresService} listens on localhost:{port}.");

        // The application user: created over the connection, without psql.
        var admin = ConnectionString("localhost", port, "postgres", "postgres", adminPassword);
        // A just-started service may refuse connections for a while, so the superuser connection
        // is retried before it is used.
        await WaitForPostgresAsync(admin, cancellationToken);
        await using (var connection = new NpgsqlConnection(admin))
        {
            await connection.OpenAsync(cancellationToken);
            // The password comes from Secret, whose alphabet has no quote or backslash, so it
            // cannot end the SQL literal. CREATEDB lets the role create databases, as the fresh
            // cluster has none for the program.
            await using var command = new NpgsqlCommand($"CREATE ROLE {AppRole} LOGIN CREATEDB PASSWORD '{appPassword}'", connection);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        // The returned connection uses the application role, not the superuser; PgBin tells the
        // settings where the PostgreSQL tools are.
        return (ConnectionString("localhost", port, answers.Database.Name, AppRole, appPassword), PgBin);
    }

    /// <summary>Waiting for the service – a just-started cluster answers a little later.</summary>
    private static async Task WaitForPostgresAsync(string connection, CancellationToken cancellationToken)
    {
        // Failures are retried every 500 ms for 60 seconds. After the deadline the filter no
        // longer matches and the last NpgsqlException propagates; cancellation ends the wait at
        // once.
        var deadline = DateTimeOffset.UtcNow.AddSeconds(60);
        while (true)
        {
            try
            {
                await using var probe = new NpgsqlConnection(connection);
                await probe.OpenAsync(cancellationToken);
                return;
            }
            catch (NpgsqlException) when (DateTimeOffset.UtcNow < deadline)
            {
                await Task.Delay(500, cancellationToken);
            }
        }
    }

    /// <summary>
    /// The production settings next to the program and the permissions on the installation and data folders. The data lives
    /// in its own folder, apart from the program.
    /// </summary>
    private async Task WriteSettingsAsync(string connection, string? pgTools, int port, CancellationToken cancellationToken)
    {
        var logs = Path.Combine(Data, "logs");
        var overrides = new JsonObject
        {
            ["ConnectionStrings"] = new JsonObject { ["Default"] = connection },
            ["Kestrel"] = new JsonObject { ["Endpoints"] = new JsonObject { ["Http"] = new JsonObject { ["Url"] = $"http://{(IsLan ? "0.0.0.0" : "localhost")}:{port}" } } },
            ["DataProtection"] = new JsonObject { ["KeysPath"] = Path.Combine(Data, "keys") },
            ["Files"] = new JsonObject { ["Root"] = Path.Combine(Data, "files") },
            ["Logs"] = new JsonObject { ["FilesPath"] = logs },
            ["Serilog"] = new JsonObject
            {
                ["WriteTo"] = new JsonArray(
                    new JsonObject { ["Name"] = "Console" },
                    new JsonObject { ["Name"] = "File", ["Args"] = new JsonObject { ["path"] = Path.Combine(logs, BrandInfo.FilePrefixOf(answers.Brand) + "-.log"), ["rollingInterval"] = "Day", ["retainedFileCountLimit"] = 14 } }),
            },
            ["PublicApi"] = new JsonObject { ["BaseUrl"] = "" },
            ["Branding"] = new JsonObject { ["Brand"] = answers.Brand },
            ["System"] = new JsonObject
            {
                ["InstallationId"] = "", ["BackupPath"] = Backups, ["BackupDaily"] = Math.Max(1, answers.BackupDaily), ["BackupWeekly"] = Math.Max(1, answers.BackupWeekly),
            },
            ["License"] = new JsonObject { ["File"] = Path.Combine(Root, "license", "license.tfclicense") },
            ["Database"] = new JsonObject { ["PgToolsPath"] = pgTools ?? "", ["CreateMissing"] = true },
        };
        var appSettings = Path.Combine(App, "appsettings.Production.json");
        await File.WriteAllTextAsync(appSettings, overrides.ToJsonString(Json), cancellationToken);

        // The settings file exists before the folders are locked down. Root and Data end up
        // limited to System and Administrators; the service created later gets no account from sc
        // create, so it runs as LocalSystem.
        await ProtectAsync(Root, cancellationToken);
        await ProtectAsync(Data, cancellationToken);
        if (answers.Database.IsPrivate)
        {
            // NetworkService, the PostgreSQL service account, gets read and execute back on the
            // tools after ProtectAsync removed the inherited rights under Root.
            await commands.RunAsync("icacls", [Path.Combine(Root, "pgsql"), "/grant", $"{NetworkServiceSid}:(OI)(CI)RX"], cancellationToken: cancellationToken);
        }
        // The settings hold a password: readable by the system, full control for the administrators.
        await commands.RunAsync("icacls", [appSettings, "/inheritance:r", "/grant:r", $"{SystemSid}:(R)", $"{AdministratorsSid}:(F)"], cancellationToken: cancellationToken);
    }

    /// <summary>Running the program with the given arguments and waiting for its exit – the checks and the migrations run in it.</summary>
    private async Task HostAsync(IReadOnlyList<string> arguments, string failure, CancellationToken cancellationToken)
    {
        // The program is started through dotnet with its main assembly and the given flags. Its
        // output is redirected so the relevant lines can be filtered into the setup log.
        var start = new ProcessStartInfo(Dotnet(), [Path.Combine(App, "PrileNix.Api.dll"), .. arguments])
        {
            WorkingDirectory = App,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        start.Environment["ASPNETCORE_ENVIRONMENT"] = "Production";

        using var process = Process.Start(start) ?? throw new InvalidOperationException("The program did not start.");
        // Both streams are read concurrently before waiting; reading them one after the other
        // could block the child once a pipe buffer fills.
        var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var errors = process.StandardError.ReadToEndAsync(cancellationToken);
        try
        {
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // On cancellation the whole process tree is killed so a check or migration does not
            // keep running after setup stops.
            process.Kill(true);
            throw;
        }
        // Only lines starting with OK, FAILED or The company, or carrying the Serilog [ERR] or
        // [FTL] levels, are echoed; the full output stays in the program's own logs.
        foreach (var line in (await output + Environment.NewLine + await errors).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(l => l.StartsWith("OK ", StringComparison.Ordinal) || l.StartsWith("FAILED", StringComparison.Ordinal) || l.StartsWith("The company", StringComparison.Ordinal) || l.Contains("[ERR]", StringComparison.Ordinal) || l.Contains("[FTL]", StringComparison.Ordinal)))
        {
            log("  " + line);
        }
        // The exit code decides success; the filtered lines above are only for the reader.
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException($"{failure} (exit code {process.ExitCode}, see above and {Path.Combine(Data, "logs")}).");
        }
    }

    /// <summary>The migrations and, if given, the first company.</summary>
    private async Task MigrateAsync(CancellationToken cancellationToken)
    {
        // Migrations always run; the company step follows only when the answers contain one.
        await HostAsync(["--migrate"], "The migrations failed", cancellationToken);

        if (answers.Company is not { } company)
        {
            return;
        }

        // The password goes through a file – not to the command line, which is readable.
        var file = Path.Combine(Data, $"company-{Guid.NewGuid():N}.json");
        await File.WriteAllTextAsync(file, JsonSerializer.Serialize(new
        {
            company.Name, company.TaxId, AdminUserName = company.AdminUserName, AdminFirstName = company.AdminFirstName,
            AdminLastName = company.AdminLastName, AdminEmail = company.AdminEmail, AdminPassword = company.AdminPassword,
        }, Json), cancellationToken);
        try
        {
            // A failure here is logged rather than fatal, because the company can still be set up
            // in the operator panel; the flag stays false in that case.
            await HostAsync(["--migrate", "--setup-company", file], "The company was not set up", cancellationToken);
            _companyReady = true;
            log($"  the company '{company.Name}' with its administrator {company.AdminUserName}.");
        }
        catch (InvalidOperationException failure)
        {
            log("  ! " + failure.Message + " – set it up in the operator panel (/operator, the setup code is in the log of the program).");
        }
        finally
        {
            // The file holds the administrator password, so it is deleted whether the setup
            // succeeded or not.
            File.Delete(file);
        }
    }

    /// <summary>The service with restarts after a failure and, with a private database, a dependency on it.</summary>
    private async Task ServiceAsync(CancellationToken cancellationToken)
    {
        // binPath gets the quoted dotnet path and assembly as one string, so paths with spaces
        // such as Program Files stay intact.
        var binary = $"\"{Dotnet()}\" \"{Path.Combine(App, "PrileNix.Api.dll")}\"";
        // sc.exe expects each option name with its trailing '=' and the value as the next
        // argument.
        await commands.RunAsync("sc.exe", ["create", answers.ServiceName, "binPath=", binary, "start=", "auto", "DisplayName=", answers.Brand], cancellationToken: cancellationToken);
        await commands.RunAsync("sc.exe", ["description", answers.ServiceName, $"{answers.Brand} – the program in the browser"], new CommandOptions(true, null, null, null, null), cancellationToken);
        // After a crash the service restarts after 10, 30 and 60 seconds; the failure count resets
        // after 86400 seconds, one day.
        await commands.RunAsync("sc.exe", ["failure", answers.ServiceName, "reset=", "86400", "actions=", "restart/10000/restart/30000/restart/60000"], cancellationToken: cancellationToken);
        if (answers.Database.IsPrivate)
        {
            // With the dependency, Windows starts the private PostgreSQL service before the
            // program's service.
            await commands.RunAsync("sc.exe", ["config", answers.ServiceName, "depend=", PostgresService], cancellationToken: cancellationToken);
        }
        log($"  the service {answers.ServiceName}.");
    }

    /// <summary>Daily copies at the chosen hour, as SYSTEM – the computer account, whose rights a local folder gives.</summary>
    private async Task BackupTaskAsync(CancellationToken cancellationToken)
    {
        // A UNC path is only warned about, not refused.
        if (Backups.StartsWith(@"\\", StringComparison.Ordinal))
        {
            log(@"  ! the copies go to a network folder: the task works as SYSTEM, which sees a share only when the computer account may write there.");
        }

        // The task runs the updater copied into the installed folder by CopyFiles, with backup and
        // the installation root as arguments.
        var program = Path.Combine(SelfUpdate.FolderOf(Root), SelfUpdate.ProgramName);
        // Clamped to 0–23 and formatted as HH:00; e.g. 25 becomes 23:00 and -1 becomes 00:00. /F
        // replaces an existing task with the same name.
        var hour = Math.Clamp(answers.BackupHour, 0, 23);
        await commands.RunAsync("schtasks",
            ["/Create", "/F", "/TN", BackupTask, "/TR", $"\"{program}\" backup --root \"{Root}\"", "/SC", "DAILY", "/ST",
                $"{hour:00}:00", "/RU", "SYSTEM", "/RL", "HIGHEST"],
            cancellationToken: cancellationToken);
        log($"  daily copy at {hour:00}:00, kept {answers.BackupDaily} daily and {answers.BackupWeekly} weekly.");
    }


    /// <summary>Removing a Windows installation: the service, the updates, the database of its own, copies and data as asked for.</summary>
    public static async Task<int> RemoveAsync(string root, bool deleteData, ICommandRunner commands, Action<string> log, CancellationToken cancellationToken)
    {
        // Without setup.json the service and brand fall back to PrileNix. No database service is
        // removed then, and the data folders are kept because their paths are unknown.
        root = Path.GetFullPath(root);
        var state = SetupState.Read(root);
        var service = state?.ServiceName ?? "PrileNix";
        var brand = state?.Brand ?? "PrileNix";

        // The agent of the updates goes first – it does not bring the service up again.
        await new AgentService(new UpdateOptions("", root, "Production", service, null, null, 3, false, 180), commands).RemoveAsync(log, cancellationToken);
        // The program's service is taken down before the backup task and firewall rule named after
        // the brand.
        await StopAndDeleteAsync(service, commands, cancellationToken);
        await commands.RunAsync("schtasks", ["/Delete", "/F", "/TN", brand + " backup"], new CommandOptions(true, null, null, null, null), cancellationToken);
        await commands.RunAsync("netsh", ["advfirewall", "firewall", "delete", "rule", $"name={brand}"], new CommandOptions(true, null, null, null, null), cancellationToken);

        var database = state?.PostgresService;
        if (database is not null)
        {
            await StopAndDeleteAsync(database, commands, cancellationToken);
        }

        // Only these fixed folders under root are removed, plus setup.json below; anything else in
        // root stays.
        foreach (var folder in new[] { "app", "app.previous", "pgsql", "trial", "license", "agent", "updater" })
        {
            Delete(Path.Combine(root, folder));
        }
        // Data and copies are deleted only when asked for and only when their paths are known from
        // setup.json.
        if (deleteData && state is not null)
        {
            Delete(state.Data);
            Delete(state.Backups);
            log("The data and the copies were deleted.");
        }
        else if (state is not null)
        {
            log($"The data ({state.Data}) and the copies ({state.Backups}) stay.");
        }
        File.Delete(Path.Combine(root, "setup.json"));
        log(brand + " was removed.");
        return 0;
    }

    /// <summary>
    /// The service is stopped before sc delete, since Windows only marks a running service for
    /// deletion until it stops.
    /// </summary>
    private static async Task StopAndDeleteAsync(string service, ICommandRunner commands, CancellationToken cancellationToken)
    {
        await new ServiceControl(service, commands).StopAsync(cancellationToken);
        await commands.RunAsync("sc.exe", ["delete", service], new CommandOptions(true, null, null, null, null), cancellationToken);
    }

    /// <summary>
    /// Missing folders are skipped, so removal also works on a partly installed system.
    /// </summary>
    private static void Delete(string folder)
    {
        if (Directory.Exists(folder))
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>A connection string (also escapes the password).</summary>
    public static string ConnectionString(string host, int port, string database, string user, string password) =>
        new NpgsqlConnectionStringBuilder { Host = host, Port = port, Database = database, Username = user, Password = password }.ConnectionString;

    /// <summary>The first port from <paramref name="wanted"/> that nothing listens on.</summary>
    public static int FreePort(int wanted)
    {
        // Only listening TCP sockets count; a port in use by an outgoing connection or by UDP is
        // treated as free.
        var taken = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Select(e => e.Port).ToHashSet();
        // Out-of-range wishes such as 0 or 70000 fall back to 5080.
        var port = wanted is > 0 and < 65536 ? wanted : 5080;
        while (taken.Contains(port))
        {
            port++;
        }
        return port;
    }

    /// <summary>A mixed-case alphanumeric secret (passwords of the databases).</summary>
    public static string Secret() =>
        System.Security.Cryptography.RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789", 32);

    /// <summary>dotnet.exe of the runtime installation, or just dotnet.</summary>
    private static string Dotnet()
    {
        // Prefers the runtime installed under Program Files; otherwise the bare name relies on
        // dotnet being found on the PATH.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet", "dotnet.exe");
        return File.Exists(path) ? path : "dotnet";
    }

    /// <summary>Copying the folder over the target – overwriting; other files in the target are kept.</summary>
    private static void CopyFolder(string source, string target)
    {
        // Files are copied one by one with overwrite, so extra files in the target survive and
        // empty source directories are not created.
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var destination = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination, overwrite: true);
        }
    }

    /// <summary>
    /// Case and a trailing separator are ignored, as on Windows paths; e.g. C:\X\ and c:\x count as
    /// the same folder.
    /// </summary>
    private static bool Same(string a, string b) =>
        string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whitespace-only values count as missing too; the message names the property of the answers.
    /// </summary>
    private static string Required(string? value, string name)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException(name + " is required in the answers.");
        }

        return value;
    }
}
