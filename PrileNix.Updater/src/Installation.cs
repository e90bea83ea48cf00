/*
 * Gives the updater access to the installation's system database. Every method opens and disposes
 * its own context from System, which is built from configuration on first access. DatabasesAsync
 * lists the system database followed by the recorded ones. LicenseAsync returns stored license
 * content only when its signature checks out and it belongs to this installation.
 * ClearMaintenanceAsync nulls the maintenance fields. LogAsync writes a tool log entry and falls
 * back to stderr.
 */
using PrileNix.Contracts.Licensing;
using PrileNix.Infrastructure.Installation;
using Microsoft.Extensions.Configuration;
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Logs;
using PrileNix.Infrastructure.Logs;
using PrileNix.Licensing;

namespace PrileNix.Updater;

/// The read/write across the system database and the migrated ones.
public sealed record InstalledDatabaseRef(string Key, string ConnectionString);

public sealed class Installation(IConfiguration configuration)
{
    private SystemDatabase? _system;

    /// <summary>
    /// Built on first access and reused afterwards, so configuration is read only once per
    /// instance.
    /// </summary>
    public SystemDatabase System => _system ?? (_system = SystemDatabase.FromConfiguration(configuration));

    public IConfiguration Configuration => configuration;

    /// Every database of the installation, applied or not — the updater migrates all of them alike.
    public async Task<List<InstalledDatabaseRef>> DatabasesAsync(CancellationToken cancellationToken)
    {
        await using var db = System.CreateContext();
        var records = await db.Databases.AsNoTracking().OrderBy(d => d.Position).ToListAsync(cancellationToken);

        // The system database always comes first under key "system". The recorded databases follow
        // in Position order, each with a connection string built from its server and database
        // name.
        var databases = new List<InstalledDatabaseRef> { new("system", System.ConnectionString) };
        databases.AddRange(records.Select(r => new InstalledDatabaseRef(r.Key, System.ConnectionStringOf(r.Server, r.DatabaseName))));
        return databases;
    }

    /// The license of the installation — read through the signed content stored in the database, never through the physical file.
    public async Task<LicenseData?> LicenseAsync(CancellationToken cancellationToken)
    {
        await using var db = System.CreateContext();
        // The installation row is the one with Id 1; a missing row gives null here.
        var record = await db.Installation.AsNoTracking().SingleOrDefaultAsync(r => r.Id == 1, cancellationToken);
        var content = record?.LicenseContent;
        // A missing row, or null or empty content, means no license.
        if (content is null || content.Length == 0) return null;

        try
        {
            var data = LicenseFile.Read(content, PublisherKey.Bytes);
            // A validly signed license issued for another installation id is treated as absent.
            // The record is non-null here because content came from it.
            return data.InstallationId == record!.InstallationId ? data : null;
        }
        catch (SignatureException)
        {
            // Only a signature failure is turned into null; any other exception propagates.
            return null;
        }
    }

    public async Task ClearMaintenanceAsync(CancellationToken cancellationToken)
    {
        await using var db = System.CreateContext();
        // ExecuteUpdateAsync issues one UPDATE without loading the row; when row 1 is absent,
        // nothing changes.
        await db.Installation.Where(r => r.Id == 1)
            .ExecuteUpdateAsync(u => u
                .SetProperty(r => r.MaintenanceFrom, (DateTimeOffset?)null)
                .SetProperty(r => r.MaintenanceUntil, (DateTimeOffset?)null)
                .SetProperty(r => r.MaintenanceNote, (string?)null)
                .SetProperty(r => r.MaintenanceBy, (string?)null), cancellationToken);
    }

    public async Task LogAsync(SystemLogLevel level, SystemLogKind kind, string messageKey, string message, params string[] arguments)
    {
        // Context creation is inside the try, so a database, Npgsql or invalid-operation failure
        // at any step is only reported to stderr and does not abort the caller; other exception
        // types propagate.
        try
        {
            await using var db = System.CreateContext();
            db.Logs.Add(new SystemLogRecord
            {
                At = DateTimeOffset.UtcNow,
                Level = level,
                Kind = kind,
                SourceKind = LogSourceKind.Tool,
                Source = "updater",
                Category = "updater",
                Message = message.Length > 4000 ? message[..4000] : message,
                MessageKey = messageKey,
                Arguments = global::System.Text.Json.JsonSerializer.Serialize(arguments),
                UserName = Environment.UserName,
                Link = "admin/logs"
            });
            await db.SaveChangesAsync();
        }
        catch (Exception e) when (e is DbUpdateException or Npgsql.NpgsqlException or InvalidOperationException)
        {
            Console.Error.WriteLine("(the system log could not be written: " + e.Message + ")");
        }
    }
}
