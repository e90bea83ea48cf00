namespace PrileNix.Infrastructure.Installation;

/// <summary>Writes one database to a backup file.</summary>
public interface IDatabaseDumper
{
    /// <param name="file">The destination.</param>
    Task DumpAsync(string connectionString, string file, CancellationToken cancellationToken);
}
