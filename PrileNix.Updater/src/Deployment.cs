/*
 * Defines the contracts the updater works against. IDeployment covers an installed application:
 * its root, configuration, URL and database tools; reading its installed and previous versions;
 * preparing and swapping a release package; migrating, restoring, stopping, starting and health
 * checks. Its TrialHost method returns an ITrialHost built from TrialPaths. That host runs a
 * release on a separate port, checks it for problems and space, then removes it. TrialStatus and
 * UpdateStage name the states these steps report.
 */
using Microsoft.Extensions.Configuration;

using PrileNix.Contracts.Plugins;
using PrileNix.Licensing;

namespace PrileNix.Updater;

public interface IDeployment
{
    string Root { get; }

    IConfiguration Configuration { get; }

    IDatabaseTools Tools { get; }

    bool Managed { get; }

    string Url { get; }

    /// <summary>
    /// A method rather than a property, like PreviousVersion, so getting the value may involve
    /// work.
    /// </summary>
    string InstalledVersion();

    bool HasPrevious { get; }

    Task DropPreviousAsync(CancellationToken cancellationToken);

    string PreviousVersion();

    List<PluginManifest> KeptPlugins(string package);

    Task PrepareAsync(
        ReleaseSignature.Content release,
        string package,
        Action<string> log,
        CancellationToken cancellationToken);

    Task<Health.State> HealthAsync(CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);

    Task StartAsync(CancellationToken cancellationToken);

    /// <summary>
    /// The returned handle is IDisposable, so callers can hold it with a using block for the span
    /// it should cover.
    /// </summary>
    IDisposable Page(string version, Action<string> log);

    Task SwapAsync(
        ReleaseSignature.Content release,
        string package,
        Action<string> log,
        CancellationToken cancellationToken);

    Task<string> MigrateAsync(CancellationToken cancellationToken);

    Task RestoreAsync(CancellationToken cancellationToken);

    ITrialHost TrialHost(TrialPaths paths);
}

public interface ITrialHost
{
    int DefaultPort { get; }

    string UrlOf(int port);

    Task<List<UpdateProblem>> ProblemsAsync(int port, CancellationToken cancellationToken);

    /// <summary>
    /// The database and files figures are separate, and either one may be null.
    /// </summary>
    Task<(long? Database, long? Files)> FreeSpaceAsync(CancellationToken cancellationToken);

    Task<long> FilesSizeAsync(CancellationToken cancellationToken);

    Task PrepareAsync(
        ReleaseSignature.Content release,
        string package,
        TrialState state,
        Action<string> log,
        CancellationToken cancellationToken);

    Task<string> MigrateAsync(CancellationToken cancellationToken);

    Task<bool> StartAsync(TrialState state, Action<string> log, CancellationToken cancellationToken);

    Task<Health.State> HealthAsync(TrialState state, CancellationToken cancellationToken);

    Task RemoveAsync(TrialState state, Action<string> log, CancellationToken cancellationToken);
}

public enum TrialStatus
{
    Preparing = 0,
    Running = 1,
    Failed = 2,
    /// <summary>No trial: a state that stands for nothing to run, report or expire.</summary>
    None = 3,
}

/// <summary>
/// The numbers rise from -1 in declaration order, so Checking sorts below every stage that follows
/// it.
/// </summary>
public enum UpdateStage
{
    /// <summary>Before the swap: the application may be stopped and its copy being made, but nothing is replaced yet.</summary>
    Checking = -1,
    Stopped = 0,
    Swapped = 1,
    Migrating = 2,
}
