using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Ksef.Server.Domain;
using PrileNix.Ksef.Server.Infrastructure;

namespace PrileNix.Ksef.Server.Application;

/// <summary>
/// W kopii testowej firmy usuwa zapisane poświadczenia KSeF i włącza anonimizację w ustawieniach wtyczki.
/// </summary>
internal sealed class KsefTestCopyCleaner(KsefDbContext db) : ITestCopyCleaner
{
    public async Task CleanAsync(CancellationToken cancellationToken)
    {
        // Deletes every credential row in the copy, not just one.
        await db.Credentials
            .ExecuteDeleteAsync(cancellationToken);

        string[] anonymized = ["test_anonymize"];
        // Only the row keyed "ksef" changes. The value is written as the JSON string "true", not a
        // JSON boolean.
        await db.Database.ExecuteSqlInterpolatedAsync($"""
            UPDATE core.plugin_settings
            SET "Values" = jsonb_set("Values", {anonymized}, to_jsonb('true'::text))
            WHERE "Key" = {"ksef"}
            """, cancellationToken);
    }
}
