namespace PrileNix.Updater;

/// <summary>
/// What one patch is applied to. Both updates go through here so the
/// graphical client cannot gain a path of its own: the same service, the
/// same variables, the same statement against the licence server.
/// </summary>
public sealed record UpdateOptions(
    string Package,
    string Root,
    string Environment = "Production",
    string? Service = null,
    string? Url = null,
    string? BackupsFolder = null,
    int Keep = 3,
    bool ForceChannel = false,
    int HealthSeconds = 180)
{
    /// <summary>
    /// Where the release is laid out before it is swapped in. Under the OS
    /// temp folder it is swept away by a reboot or the temp cleaner — and
    /// <see cref="UpdateService"/> answers "the package is not a release"
    /// from inside it, naming a cause the installation never had.
    /// </summary>
    public string? WorkFolder { get; init; }

    /// <summary>
    /// Whether the update is run from the trial's own route. Everything
    /// else — the guard set, the lay-out, the health check — is the same
    /// update as <c>tfc update</c>, not a second implementation of it.
    /// </summary>
    public bool FromTrial { get; init; }

    /// <summary>
    /// Heard between stages: nothing while the patch runs is a minute of an
    /// indeterminate bar. Both updates pass theirs through
    /// <see cref="UpdateWatcher.Step"/>, which is the one place that knows
    /// which stage the patch is at.
    /// </summary>
    public UpdateWatcher? Watcher { get; init; }
}

/// <summary>
/// Hands the updater's progress to whoever is watching it from outside
/// rather than logging here too — the host already writes the same lines
/// into its journal, so logging would print every one of them twice.
/// </summary>
public sealed class UpdateWatcher
{
    /// <summary>
    /// Every hook is optional: invoke them with ?. since an unset one is null, and nothing is then
    /// reported.
    /// </summary>
    public Action<string>? Line { get; init; }
    /// <summary>
    /// Hooks are init-only, so those a patch starts with are the ones it ends with.
    /// </summary>
    public Action<string>? Step { get; init; }

    /// <summary>What the check judged the release by, with the problem
    /// identifiers — one report for the operator and the client alike.</summary>
    public Action<IReadOnlyList<UpdateProblem>>? Problems { get; init; }
}
