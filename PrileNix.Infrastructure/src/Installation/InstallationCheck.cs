using System.Runtime.CompilerServices;
using Microsoft.Extensions.Configuration;
using Npgsql;
using PrileNix.Contracts.Api;

namespace PrileNix.Infrastructure.Installation;

/// <summary>Checks the things on which the copies and the updates depend but which neither
/// the database nor the server can decide by itself: that the database server is new enough,
/// that the postgres tools are found, and that the account may create databases.</summary>
public static class InstallationCheck
{
    /// <summary>The oldest version accepted as server.</summary>
    public const int MinimumPostgres = 15;

    public static async Task<Result> RunAsync(IConfiguration configuration, CancellationToken cancellationToken = default)
    {
        var lines = new List<string>();
        var ok = true;

        // Records a line either way. A single failure makes the result false for good.
        void Fail(bool good, string text)
        {
            ok &= good;
            lines.Add($"{(good ? "OK      " : "FAILED  ")}{text}");
        }

        var connection = configuration.GetConnectionString("Default");
        if (string.IsNullOrWhiteSpace(connection))
        {
            Fail(false, "ConnectionStrings:Default is not configured.");
            // Without a connection string nothing else can be checked.
            return new Result(false, lines);
        }

        // The maintenance database is supposed to exist, so that it is possible to talk to the
        // server at all – not the installation's database, which is usually still missing.
        var server = new NpgsqlConnectionStringBuilder(connection)
        {
            Database = "postgres",
            Timeout = 10
        }.ConnectionString;

        try
        {
            await using var db = new NpgsqlConnection(server);
            await db.OpenAsync(cancellationToken);
            var version = db.PostgreSqlVersion;
            Fail(version.Major >= MinimumPostgres,
                $"PostgreSQL {version} at {db.Host}:{db.Port} (needed: {MinimumPostgres} or later).");

            await using var command = new NpgsqlCommand(
                "SELECT rolcreatedb OR rolsuper FROM pg_roles WHERE rolname = current_user", db);
            var allowed = await command.ExecuteScalarAsync(cancellationToken);
            // Null or DBNull counts as a failure.
            Fail(allowed is true,
                $"The account {new NpgsqlConnectionStringBuilder(connection).Username} may create databases.");
        }
        catch (Exception exception) when (exception is NpgsqlException or TimeoutException or InvalidOperationException)
        {
            Fail(false, $"The database server does not answer: {exception.Message}");
            // The tool check is skipped when the server does not answer.
            return new Result(false, lines);
        }

        var dump = await new PostgresTools(configuration).CheckAsync(server, cancellationToken);
        // Only an available pg_dump passes. A version found but older than the server is listed
        // and fails.
        Fail(dump.DumpAvailable,
            dump.Version is null
                ? "pg_dump not found (PostgreSQL installation folders, PATH or Database:PgToolsPath) – needed for the copies and the updates."
                : $"{dump.Version}{(dump.DumpAvailable ? "" : " – older than the server")}.");

        return new Result(ok, lines);
    }

    public sealed record Result(bool Ok, IReadOnlyList<string> Lines);
}
