/*
 * Every public call returns at once when the name is blank. On Windows, both calls send a request
 * to sc.exe and then poll until the target state appears. Stop tolerates a failing request, while
 * start requires success. On Linux each call is a single systemctl command that must succeed.
 */
namespace PrileNix.Updater;

/// Stops and starts the host service: sc.exe on Windows (waiting for the state to be reached), systemctl on Linux;
/// <see cref="Managed"/> only when a service name is set.
public sealed class ServiceControl(string name, ICommandRunner commands)
{
    public bool Managed => !string.IsNullOrWhiteSpace(name);

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (!Managed)
            return;
        if (OperatingSystem.IsWindows())
        {
            // Because failure is allowed, a rejected stop request still goes to the wait, and the
            // queried state decides the outcome.
            await RunAsync("sc.exe", ["stop", name], allowFailure: true, cancellationToken);
            await WaitWindowsAsync("STOPPED", cancellationToken);
        }
        else
        {
            await RunAsync("systemctl", ["stop", name], allowFailure: false, cancellationToken);
        }
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        if (!Managed)
            return;
        if (OperatingSystem.IsWindows())
        {
            await RunAsync("sc.exe", ["start", name], allowFailure: false, cancellationToken);
            await WaitWindowsAsync("RUNNING", cancellationToken);
        }
        else
        {
            await RunAsync("systemctl", ["start", name], allowFailure: false, cancellationToken);
        }
    }

    private async Task WaitWindowsAsync(string state, CancellationToken cancellationToken)
    {
        // At most 120 queries about one second apart, so roughly two minutes plus query time
        // before the exception is thrown.
        for (var attempt = 0; attempt < 120; attempt++)
        {
            // A failing query is allowed and counts only as one spent attempt.
            var status = await RunAsync("sc.exe", ["query", name], allowFailure: true, cancellationToken);
            // A case-insensitive substring test on the query output, e.g. a line containing
            // "RUNNING".
            if (status.Contains(state, StringComparison.OrdinalIgnoreCase))
                return;
            // Cancelling the token ends the wait by throwing out of the delay.
            await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
        }
        throw new InvalidOperationException($"The service {name} did not reach the state {state}.");
    }

    private Task<string> RunAsync(string file, IReadOnlyList<string> arguments, bool allowFailure, CancellationToken cancellationToken) =>
        commands.RunAsync(file, arguments, new CommandOptions { AllowFailure = allowFailure }, cancellationToken);
}
