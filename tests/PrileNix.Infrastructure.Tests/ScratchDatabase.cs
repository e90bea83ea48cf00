/*
 * Creates a uniquely named PostgreSQL database when constructed, runs SQL against it through
 * short-lived connections, and drops it on dispose. Creating and dropping go through the
 * "postgres" maintenance database, because the scratch database either does not exist yet or is
 * the one being removed.
 */
using Npgsql;

namespace PrileNix.Infrastructure.Tests;

/// <summary>A database of its own on the test PostgreSQL (tools/postgres.sh), dropped again on dispose.</summary>
public sealed class ScratchDatabase : IDisposable
{
    private const string Server = "Host=127.0.0.1;Port=5439;Username=prilenix;Password=prilenix";

    public ScratchDatabase(string prefix = "pnx_infra")
    {
        // With the default prefix, "pnx_infra_" takes 10 characters and the slice keeps 30 of the
        // 32 hex digits. The slice needs the prefix to be at least 7 characters long to reach 40.
        Name = $"{prefix}_{Guid.NewGuid():N}"[..40];
        // The quoted identifier keeps the name's exact spelling.
        Execute("postgres", $"CREATE DATABASE \"{Name}\"");
    }

    public string Name { get; }
    public string ConnectionString => $"{Server};Database={Name}";

    public void Execute(string sql) => Execute(Name, sql);

    private static void Execute(string database, string sql)
    {
        // With pooling off, every call opens and really closes its own connection, so no idle
        // pooled connection is left holding the database.
        using var connection = new NpgsqlConnection($"{Server};Database={database};Pooling=false");
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// FORCE ends any other sessions still attached, and IF EXISTS makes a repeated dispose
    /// harmless.
    /// </summary>
    public void Dispose() => Execute("postgres", $"DROP DATABASE IF EXISTS \"{Name}\" WITH (FORCE)");
}
