/*
 * Provides two IDatabaseTools implementations. The local one forwards to PostgresTools. The Docker
 * one runs pg_dump and pg_restore inside the compose service "db" through exec -T, streaming the
 * dump between a host file and the command's standard output or input. Only the user name and
 * database name are taken from the connection string; host, port and password are not passed.
 */
using Npgsql;
using PrileNix.Infrastructure.Installation;

namespace PrileNix.Updater;

public sealed class LocalDatabaseTools(PostgresTools tools) : IDatabaseTools
{
    public Task DumpAsync(string connectionString, string file, CancellationToken cancellationToken) =>
        tools.DumpAsync(connectionString, file, cancellationToken);

    public Task RestoreAsync(string connectionString, string file, CancellationToken cancellationToken) =>
        tools.RestoreAsync(connectionString, file, cancellationToken);

    public Task CopyAsync(string source, string target, CancellationToken cancellationToken) =>
        tools.CopyAsync(source, target, cancellationToken);
}

/// <summary>
/// pg_dump and pg_restore run inside the db container, driven through
/// docker compose exec.
/// </summary>
public sealed class DockerDatabaseTools(DockerCompose compose) : IDatabaseTools
{
    public async Task DumpAsync(string connectionString, string file, CancellationToken cancellationToken)
    {
        var source = new NpgsqlConnectionStringBuilder(connectionString);
        // File.Create truncates any existing file, and the dump streams into it from the
        // container's standard output.
        await using var output = File.Create(file);
        await compose.RunAsync(["exec", "-T", "db", "pg_dump", "--username", source.Username,
                "--format=custom", "--no-owner", "--no-privileges", source.Database],
            new CommandOptions(Output: output), cancellationToken);
    }

    public async Task RestoreAsync(string connectionString, string file, CancellationToken cancellationToken)
    {
        var target = new NpgsqlConnectionStringBuilder(connectionString);
        await PostgresTools.ClearAsync(connectionString, cancellationToken);
        await using var input = File.OpenRead(file);
        // With --exit-on-error, pg_restore stops at the first error, and the non-zero exit makes
        // RunAsync throw.
        await compose.RunAsync(["exec", "-T", "db", "pg_restore", "--username", target.Username,
                "--no-owner", "--no-privileges", "--exit-on-error", "--dbname", target.Database],
            new CommandOptions(Input: input), cancellationToken);
    }

    public async Task CopyAsync(string source, string target, CancellationToken cancellationToken)
    {
        var sourceBuilder = new NpgsqlConnectionStringBuilder(source);
        var targetBuilder = new NpgsqlConnectionStringBuilder(target);
        // The whole pipe runs in one bash inside the container. "copy" becomes $0 and the names
        // become $1 to $3, so they are never spliced into the script text. pipefail makes a
        // failing pg_dump fail the command. The source user name serves both ends.
        await compose.RunAsync(["exec", "-T", "db", "bash", "-c",
                "set -o pipefail; pg_dump --username \"$1\" --format=custom --no-owner --no-privileges \"$2\" | " +
                "pg_restore --username \"$1\" --no-owner --no-privileges --exit-on-error --dbname \"$3\"",
                "copy", sourceBuilder.Username, sourceBuilder.Database, targetBuilder.Database],
            cancellationToken: cancellationToken);
    }
}
