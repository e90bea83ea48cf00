/*
 * Builds a throwaway install root on disk with app and backups folders, a settings file pointing
 * at uniquely named scratch databases on the test PostgreSQL server, and a copy of
 * PrileNix.Contracts.dll. The installed version is read from that DLL. Tests call
 * CreateDatabasesAsync to make the databases, Query to check or change them, and UnsignedPackage
 * to get a release zip. Dispose drops the main and system databases and their _trial copies, then
 * deletes the root.
 */
using System.Diagnostics;
using System.IO.Compression;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using PrileNix.Infrastructure.Installation;

namespace PrileNix.Updater.Tests;

/// <summary>
/// A root laid out as the host's Files install: <c>app/</c> with its appsettings.json (pointing at
/// scratch databases on the test PostgreSQL) and PrileNix.Contracts.dll, and <c>backups/</c>.
/// </summary>
public sealed class FilesInstall : IDisposable
{
    private const string Server = "Host=127.0.0.1;Port=5439;Username=prilenix;Password=prilenix";

    public string Root { get; } = Directory.CreateTempSubdirectory("tfc-root-").FullName;
    public string App => Path.Combine(Root, "app");
    public string Backups => Path.Combine(Root, "backups");
    /// <summary>
    /// Takes 30 characters: "pnx_tfcu_" plus 21 hex digits of a new Guid. Even with "_system_trial"
    /// appended that is 43 characters, under PostgreSQL's 63-byte identifier limit.
    /// </summary>
    public string Database { get; } = $"pnx_tfcu_{Guid.NewGuid():N}"[..30];
    public string SystemDatabase => Database + "_system";

    /// <summary>The version of the installed app, as its PrileNix.Contracts.dll says.</summary>
    public string Version { get; }

    public FilesInstall()
    {
        Directory.CreateDirectory(App);
        Directory.CreateDirectory(Backups);
        // FreePort gives the Kestrel URL a loopback port that was free when the file was written.
        File.WriteAllText(Path.Combine(App, "appsettings.json"), $$"""
            {
              "ConnectionStrings": { "Default": "{{Server}};Database={{Database}}" },
              "Kestrel": { "Endpoints": { "Http": { "Url": "http://127.0.0.1:{{FreePort()}}" } } }
            }
            """);
        var contracts = typeof(PrileNix.Contracts.Plugins.PluginManifest).Assembly.Location;
        File.Copy(contracts, Path.Combine(App, "PrileNix.Contracts.dll"));
        // Drops build metadata after '+', so a product version such as 1.2.3+abc becomes 1.2.3.
        Version = FileVersionInfo.GetVersionInfo(contracts).ProductVersion!.Split('+')[0];
    }

    /// <summary>The system and the main database, made the way the host makes them at its start.</summary>
    public async Task CreateDatabasesAsync()
    {
        // Reads the settings file written by the constructor, so the databases created are the
        // ones named by Database and SystemDatabase.
        var configuration = new ConfigurationBuilder().AddJsonFile(Path.Combine(App, "appsettings.json")).Build();
        await using var catalog = await PrileNix.Infrastructure.Installation.SystemDatabase.FromConfiguration(configuration)
            .LoadCatalogAsync(NullLogger.Instance, TimeProvider.System);
        await catalog.CreateMissingAsync(NullLogger.Instance);
    }

    public object? Query(string database, string sql)
    {
        using var connection = new NpgsqlConnection($"{Server};Database={database};Pooling=false");
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        // ExecuteScalar returns the first column of the first row, or null when the statement
        // returns no rows.
        return command.ExecuteScalar();
    }

    /// <summary>A release package as a zip, without the publisher's release.sig.</summary>
    public string UnsignedPackage()
    {
        // The package holds app/PrileNix.Contracts.dll and a release.json claiming version 99.0.0;
        // the staging folder is deleted once zipped.
        var folder = Directory.CreateTempSubdirectory("tfc-package-").FullName;
        Directory.CreateDirectory(Path.Combine(folder, "app"));
        File.Copy(Path.Combine(App, "PrileNix.Contracts.dll"), Path.Combine(folder, "app", "PrileNix.Contracts.dll"));
        File.WriteAllText(Path.Combine(folder, "release.json"), """{ "version": "99.0.0", "channel": "stable" }""");
        var package = Path.Combine(Root, "package.zip");
        // The zip always goes to Root/package.zip and CreateFromDirectory throws if that file
        // exists, so a second call needs the first zip moved or deleted.
        ZipFile.CreateFromDirectory(folder, package);
        Directory.Delete(folder, true);
        return package;
    }

    private static int FreePort()
    {
        // Port 0 lets the operating system pick a free loopback port, which is read back and
        // released.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        // Closing pooled connections first leaves no idle session of this process holding the
        // databases; FORCE ends any other sessions still connected.
        NpgsqlConnection.ClearAllPools();
        foreach (var database in new[] { Database, SystemDatabase, Database + "_trial", SystemDatabase + "_trial" })
            Query("postgres", $"DROP DATABASE IF EXISTS \"{database}\" WITH (FORCE)");
        Directory.Delete(Root, true);
    }
}
