/*
 * Interfaces for running external commands and for dumping, restoring and copying databases,
 * through which the updater reaches processes and database files.
 */
namespace PrileNix.Updater;

public interface ICommandRunner
{
    /// <summary>
    /// Options and cancellation are optional, so callers may pass only the program file and its
    /// arguments.
    /// </summary>
    Task<string> RunAsync(
        string file,
        IReadOnlyList<string> arguments,
        CommandOptions? options = null,
        CancellationToken cancellationToken = default);
}

public interface IDatabaseTools
{
    Task DumpAsync(string connectionString, string file, CancellationToken cancellationToken);

    Task RestoreAsync(string connectionString, string file, CancellationToken cancellationToken);

    Task CopyAsync(string source, string target, CancellationToken cancellationToken);
}
