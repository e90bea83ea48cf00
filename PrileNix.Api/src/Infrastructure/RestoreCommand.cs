/*
 * Restores a copy made by the program from the command line, working on the files and the
 * databases directly. It checks that the copy's file exists, reads the configuration from the
 * working directory when it holds appsettings.json and otherwise from the program's folder, and
 * refuses when trial mode is on. For an encrypted copy it gets the password from --password-file,
 * then the environment variable, then a hidden console prompt. Unless --dry-run is given, it
 * checks for pg_restore before passing the options and callbacks to BackupRestore. The exit code
 * is 0 when done, 1 when not confirmed or on a handled error, and 2 for bad input or a missing
 * tool.
 */
using System.Text;
using Microsoft.AspNetCore.Builder;
using Npgsql;
using PrileNix.Domain;
using PrileNix.Infrastructure.Installation;
using PrileNix.Infrastructure.Installation.Copies;

namespace PrileNix.Api.Infrastructure;

/// <summary>
/// Puts a copy made by the program back: <c>--restore &lt;copy&gt; [--yes] [--password-file]
/// [--dry-run] [--databases] [--skip-files]</c>. It works on the files and the database directly.
/// </summary>
internal static class RestoreCommand
{
    /// <summary>The environment variable that may carry the password of the copy.</summary>
    public const string PasswordVariable = "PRILENIX_BACKUP_PASSWORD";

    public static async Task<int> RunAsync(string[] args)
    {
        // Finds the first case-insensitive match of the switch and returns the item after it. With
        // "--restore a.bak --yes", options("--restore") gives "a.bak". With "--restore --yes" it
        // gives null, because the next item starts with "--".
        string? options(string name)
        {
            var index = Array.FindIndex(args, argument => string.Equals(argument, name, StringComparison.OrdinalIgnoreCase));
            return index >= 0 && index + 1 < args.Length && !args[index + 1].StartsWith("--", StringComparison.Ordinal)
                ? args[index + 1]
                : null;
        }

        bool flag(string name) => args.Contains(name, StringComparer.OrdinalIgnoreCase);

        var file = options("--restore");
        if (file == null || !File.Exists(file))
        {
            Console.Error.WriteLine("--restore <copy>: the file of the copy does not exist.");
            return 2;
        }

        // Read the settings of the installation, like the other commands do.
        var root = File.Exists(Path.Combine(Directory.GetCurrentDirectory(), "appsettings.json"))
            ? Directory.GetCurrentDirectory()
            : AppContext.BaseDirectory;

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            ContentRootPath = root
        });
        if (TrialMode.IsOn(builder.Configuration))
        {
            Console.Error.WriteLine("A trial of a new version is not restored.");
            return 2;
        }

        var tools = new PostgresTools(builder.Configuration, null);

        try
        {
            string? password = null;
            // The stream is opened only to test for encryption. It is disposed at the end of this
            // block, before the path is passed on.
            await using (var stream = File.OpenRead(file))
            {
                if (await BackupEncryption.IsEncryptedAsync(stream, CancellationToken.None))
                {
                    var passwordFile = options("--password-file");
                    // Trailing CR and LF are cut so that a password file saved with a newline
                    // still works. An empty environment variable counts as unset. AskPassword
                    // returns null when input is redirected, so the password can stay null here.
                    password = passwordFile != null
                        ? (await File.ReadAllTextAsync(passwordFile)).TrimEnd('\r', '\n')
                        : Environment.GetEnvironmentVariable(PasswordVariable) is { Length: > 0 } fromEnvironment ? fromEnvironment : AskPassword();
                }
            }

            if (!flag("--dry-run"))
            {
                // The check connects to the database named postgres instead of the configured one.
                var check = await tools.CheckAsync(new NpgsqlConnectionStringBuilder(
                    SystemDatabase.FromConfiguration(builder.Configuration).ConnectionString) { Database = "postgres" }.ConnectionString, CancellationToken.None);
                if (!check.DumpAvailable)
                {
                    Console.Error.WriteLine($"The PostgreSQL tools (pg_restore) of the version of the server are needed – PATH or Database:PgToolsPath; found: {check.Version ?? "none"}.");
                    return 2;
                }
            }

            var restore = new BackupRestore(
                builder.Configuration,
                root,
                (text, name, token) => tools.RestoreAsync(text, name, token),
                Console.WriteLine,
                databases => flag("--yes") || Confirm(databases));

            // "--databases a, ,b" becomes ["a","b"], because entries are trimmed and empty ones
            // dropped. Without the switch the list is empty.
            var done = await restore.RunAsync(new RestoreOptions(
                file,
                password,
                (options("--databases") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                flag("--dry-run"),
                flag("--skip-files")), CancellationToken.None);

            // done is false only when the confirmation callback declined; errors arrive as
            // exceptions.
            if (!done)
                Console.Error.WriteLine("Not confirmed – nothing was changed.");

            return done ? 0 : 1;
        }
        catch (DomainException ex)
        {
            Console.Error.WriteLine($"ERROR: {Text(ex)}");
            return 1;
        }
        catch (Exception ex) when (ex is NpgsqlException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Only these exception types are reported here. Any other type propagates out of
            // RunAsync.
            Console.Error.WriteLine($"ERROR: {ex.Message}");
            return 1;
        }
    }

    private static bool Confirm(IReadOnlyList<string> databases)
    {
        Console.WriteLine("These databases will be restored:");
        foreach (var name in databases)
            Console.WriteLine("  " + name);

        // A redirected input cannot answer, so scripted runs must pass --yes or be refused.
        if (Console.IsInputRedirected)
        {
            Console.Error.WriteLine("Add --yes to restore without asking.");
            return false;
        }

        Console.Write("Type RESTORE to go on: ");
        // Only the exact, case-sensitive word RESTORE confirms; surrounding spaces are trimmed.
        return string.Equals(Console.ReadLine()?.Trim(), "RESTORE", StringComparison.Ordinal);
    }

    private static string? AskPassword()
    {
        // Returning null leaves the password unset instead of blocking on a key read that cannot
        // work.
        if (Console.IsInputRedirected)
            return null;

        Console.Write("Password of the copy: ");
        var text = new StringBuilder();
        while (true)
        {
            var key = Console.ReadKey(intercept: true);
            if (key.Key == ConsoleKey.Enter)
                break;

            // Backspace removes the last character and never takes the length below zero. Other
            // control keys are ignored, and nothing typed is echoed.
            if (key.Key == ConsoleKey.Backspace)
                text.Length = Math.Max(0, text.Length - 1);
            else if (!char.IsControl(key.KeyChar))
                text.Append(key.KeyChar);
        }

        Console.WriteLine();
        return text.ToString();
    }

    /// <summary>
    /// Turns the known error codes of a restore into readable messages. Any other code is printed
    /// as the code followed by its arguments.
    /// </summary>
    private static string Text(DomainException ex) => ex.Code switch
    {
        "backup_password_required" => "the copy is protected by a password (--password-file or " + PasswordVariable + ").",
        "backup_password_wrong" => "the password of the copy is wrong.",
        "backup_damaged" => "the copy is damaged or incomplete – nothing was changed.",
        "backup_format_unknown" => "this is not a copy of PrileNix this version knows.",
        "backup_newer_version" => "the copy was made by a newer version (" + string.Join(", here ", ex.Arguments) + ") – install that version first.",
        "backup_database_missing" => "the copy has no database '" + string.Join(", ", ex.Arguments) + "'.",
        "backup_database_not_installed" => "the database '" + string.Join(", ", ex.Arguments) + "' is not in this installation.",
        "backup_database_in_use" => "the database " + string.Join(", ", ex.Arguments) + " is in use – stop the application (and the copies of it) first.",
        _ => ex.Code + " " + string.Join(" ", ex.Arguments)
    };
}
