using PrileNix.Contracts.Plugins;

namespace PrileNix.Updater;

/// <summary>
/// Opens the deployment under the installation root: a Docker one where a
/// docker-compose.yml lies there, else one of plain files.
/// </summary>
public static class Deployments
{
    public static IDeployment Open(UpdateOptions options, byte[] publicKey, ICommandRunner commands) =>
        File.Exists(Path.Combine(options.Root, "docker-compose.yml"))
            ? new DockerDeployment(options, publicKey, commands)
            : new FilesDeployment(options, publicKey, commands);

    /// <summary>
    /// Waits for the named release to answer healthy, asking every two
    /// seconds until <paramref name="timeout"/> is over; null if it never does.
    /// </summary>
    public static async Task<Health.State?> WaitForAsync(Func<CancellationToken, Task<Health.State?>> read,
        string version, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var until = DateTime.UtcNow + timeout;
        // A zero timeout returns null without asking once. The last request may start just before
        // the deadline.
        while (DateTime.UtcNow < until)
        {
            // A null answer, another version or any status other than exactly "Healthy" keeps it
            // waiting.
            if (await read(cancellationToken) is { } state
                && SameVersion(state.Version, version) && state.Status == "Healthy")
                return state;
            // Cancellation throws here instead of returning null.
            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
        }

        return null;
    }

    /// <summary>
    /// The same text, or two versions that both parse as
    /// <see cref="SemanticVersion"/> and compare equal.
    /// </summary>
    public static bool SameVersion(string a, string b) =>
        a == b || (SemanticVersion.TryParse(a, out var first) && SemanticVersion.TryParse(b, out var second) && first.CompareTo(second) == 0);
}
