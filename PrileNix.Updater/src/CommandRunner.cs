using System.ComponentModel;
using System.Diagnostics;

namespace PrileNix.Updater;

/// <summary>
/// How a command is run: whether a non-zero exit code or a missing program
/// is allowed, where it runs, extra environment, and streams for its input
/// and output. Arguments travel as a list, never one string: a version or a
/// path with a space must not change what runs.
/// </summary>
public sealed record CommandOptions(
    bool AllowFailure = false,
    string? WorkingDirectory = null,
    IReadOnlyDictionary<string, string>? Environment = null,
    Stream? Input = null,
    Stream? Output = null);

public sealed class CommandRunner : ICommandRunner
{
    public async Task<string> RunAsync(string file, IReadOnlyList<string> arguments,
        CommandOptions? options = null, CancellationToken cancellationToken = default)
    {
        options ??= new CommandOptions();
        var start = new ProcessStartInfo(file)
        {
            RedirectStandardOutput = true, RedirectStandardError = true,
            RedirectStandardInput = options.Input is not null,
            UseShellExecute = false, CreateNoWindow = true,
            WorkingDirectory = options.WorkingDirectory ?? ""
        };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        // These entries override same-named variables inherited from this process.
        foreach (var (key, value) in options.Environment ?? new Dictionary<string, string>()) start.Environment[key] = value;

        Process? started;
        try { started = Process.Start(start); }
        catch (Win32Exception ex) when (options.AllowFailure) { return $"{file} cannot be run: {ex.Message}"; }
        catch (Win32Exception ex) { throw new InvalidOperationException($"{file} cannot be run: {ex.Message}", ex); }

        using var process = started ?? throw new InvalidOperationException($"{file} did not start.");
        // A cancelled run stops the child too, so it does not keep running unobserved.
        using var stopOnCancel = cancellationToken.Register(() =>
        {
            try { process.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { } // already exited
            catch (Win32Exception) { } // could not be stopped
        });

        // Both pipes are drained before the input is written and before waiting for exit.
        // Otherwise a full pipe buffer could block the child for good.
        var output = options.Output is null
            ? process.StandardOutput.ReadToEndAsync(cancellationToken)
            : CopyAsync(process.StandardOutput.BaseStream, options.Output, cancellationToken);
        var errors = process.StandardError.ReadToEndAsync(cancellationToken);
        if (options.Input is not null)
        {
            // Standard input is closed even after a failed copy, because the child only sees the
            // end of its input once the pipe closes.
            try { await options.Input.CopyToAsync(process.StandardInput.BaseStream, cancellationToken); }
            catch (IOException) { } // the process may stop reading; the exit code says how it went
            finally { process.StandardInput.Close(); }
        }

        await process.WaitForExitAsync(cancellationToken);
        // Output and errors are joined with no separator between them.
        var text = await output + await errors;
        if (process.ExitCode != 0 && !options.AllowFailure)
            throw new InvalidOperationException($"{file} {Shown(arguments)} ended with {process.ExitCode}: {Last(text)}");
        return text;
    }

    private static async Task<string> CopyAsync(Stream source, Stream target, CancellationToken cancellationToken)
    {
        await source.CopyToAsync(target, cancellationToken);
        return "";
    }

    private static string Shown(IReadOnlyList<string> arguments)
    {
        var joined = string.Join(' ', arguments);
        return joined.Length > 200 ? joined[..200] + "…" : joined;
    }

    /// <summary>
    /// The reason a run ended with: the last exception line of the output,
    /// stack-trace lines left out, else its last five lines, cut at 1000
    /// characters.
    /// </summary>
    private static string Last(string text)
    {
        // For the output "x\nSystem.IO.IOException: disk full\n   at A.B()", this gives
        // "System.IO.IOException: disk full".
        var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(l => !l.StartsWith("at ", StringComparison.Ordinal) && !l.StartsWith("---", StringComparison.Ordinal)).ToList();
        var reason = lines.LastOrDefault(l => l.Contains("Exception:", StringComparison.Ordinal)) ?? string.Join(" | ", lines.TakeLast(5));
        return reason.Length > 1000 ? reason[..1000] + "…" : reason;
    }
}
