/*
 * Runs the docker CLI for one installation folder. RunAsync prefixes every compose call with the
 * project directory, the root .env and the base compose file; in trial mode it also adds the trial
 * env file and the trial overlay file. DockerAsync runs any docker command with the working
 * directory forced to Root. VolumeAsync reads the resolved configuration back as JSON to look up a
 * volume's name. WithTrial returns a second instance with the same root and runner.
 */
using System.IO;
using System.Text.Json;

namespace PrileNix.Updater;

/// Compose of the installation — with optional trial overlay.
public sealed class DockerCompose(string root, ICommandRunner commands, bool trial = false)
{
    /// <summary>
    /// GetFullPath resolves a relative root against the current directory once, at construction.
    /// </summary>
    public string Root { get; } = Path.GetFullPath(root);

    public const string ComposeFile = "docker-compose.yml";
    public const string TrialFile = "docker-compose.trial.yml";
    public const string TrialEnv = "trial/trial.env";

    public DockerCompose WithTrial() => new(Root, commands, true);

    public Task<string> RunAsync(IReadOnlyList<string> arguments, CommandOptions? options = null, CancellationToken cancellationToken = default)
    {
        var combined = new List<string> { "compose", "--project-directory", Root, "--env-file", Path.Combine(Root, ".env") };
        if (trial)
            combined.AddRange(["--env-file", Path.Combine(Root, TrialEnv)]);
        // The overlay -f comes after the base file so compose merges it on top of the base.
        combined.AddRange(["-f", Path.Combine(Root, ComposeFile)]);
        if (trial)
            combined.AddRange(["-f", Path.Combine(Root, TrialFile)]);
        // Caller arguments go after the global options, e.g. ["config","--format","json"] ends up
        // after the -f pairs.
        combined.AddRange(arguments);
        return DockerAsync(combined, options, cancellationToken);
    }

    public Task<string> DockerAsync(IReadOnlyList<string> arguments, CommandOptions? options = null, CancellationToken cancellationToken = default) =>
        commands.RunAsync("docker", arguments, (options ?? new CommandOptions()) with { WorkingDirectory = Root }, cancellationToken);

    /// The docker name of a volume as the resolved compose file names it — not derived from the project name.
    public async Task<string?> VolumeAsync(string volume, CancellationToken cancellationToken)
    {
        await using var output = new MemoryStream();
        await RunAsync(["config", "--format", "json"], new CommandOptions { Output = output }, cancellationToken);

        // Yields null when the output has no volumes section, lacks the volume, or the volume has
        // no name property.
        using var json = JsonDocument.Parse(output.ToArray());
        return json.RootElement.TryGetProperty("volumes", out var volumes)
            && volumes.TryGetProperty(volume, out var definition)
            && definition.TryGetProperty("name", out var name) ? name.GetString() : null;
    }
}
