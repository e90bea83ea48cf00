using System.Globalization;
using PrileNix.Contracts.Licensing;
using PrileNix.Contracts.Plugins;
using PrileNix.Infrastructure.Plugins;
using PrileNix.Licensing;

namespace PrileNix.Updater;

/// <summary>
/// Why a proposed update cannot be applied — one problem a time, with the
/// values it was judged by, because a single line naming one of several
/// never told a client what to renew, re-issue or re-install first. The
/// code is matched by the graphical client to the sentence it shows, so it
/// is an identifier, not a sentence.
/// </summary>
public sealed record UpdateProblem(string Code, string Message, bool Forcible = false)
{
    /// <summary>The values this problem was judged by, in order, so that the
    /// code can be turned into a sentence with the values where they stand.
    /// Empty where the code alone carries everything there is to say.</summary>
    public IReadOnlyList<string> Arguments { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Whether a release may be installed over what is there, decided before
/// the installer starts and any licence server is asked anything: nobody
/// goes online to be refused an update version. Everything it returns is a
/// fact about the package against the licence and the installation.
/// </summary>
public static class UpdateCheck
{
    /// <summary>
    /// Collects every problem, not just the first; an empty list means the update may go ahead.
    /// Only the channel problem is forcible.
    /// </summary>
    public static List<UpdateProblem> Check(
        string installedVersion,
        ReleaseInfo release,
        LicenseData? license,
        IEnumerable<PluginManifest> keptPlugins)
    {
        var problems = new List<UpdateProblem>();
        var installed = SemanticVersion.Parse(installedVersion);
        var proposed = SemanticVersion.Parse(release.Version);

        // An equal version counts as not newer, so reinstalling the same release is refused.
        if (proposed <= installed)
            problems.Add(new UpdateProblem(
                "not_newer",
                $"The release {proposed} is not newer than the installed {installed}.")
            { Arguments = [proposed.ToString(), installed.ToString()] });

        // the release says on its own what it stands upon.
        var minimumFrom = release.MinimumFrom;
        // No minimum in the release means it installs over any older version.
        if (minimumFrom is not null && installed < SemanticVersion.Parse(minimumFrom))
            problems.Add(new UpdateProblem(
                "minimum_from",
                $"The release {proposed} can be installed only over {minimumFrom} or later; install {minimumFrom} first.")
            { Arguments = [proposed.ToString(), minimumFrom] });

        // No licence or an empty channel counts as stable; case is ignored in the match.
        var channel = license?.Channel is { Length: > 0 } value ? value : "stable";
        if (!string.Equals(channel, release.Channel, StringComparison.OrdinalIgnoreCase))
            problems.Add(new UpdateProblem(
                "channel",
                $"The release is of the channel '{release.Channel}', the licence allows '{channel}'.",
                Forcible: true)
            { Arguments = [release.Channel, channel] });

        // Only a subscription with an expiry date ends updates; a release dated on that day is
        // still covered, the test being strictly later. Arguments use invariant dates so the
        // client reads them the same on any machine.
        if (license?.Model == LicenseModel.Subscription
            && license.ExpiresOn is { } through
            && release.ReleasedAt > through)
            problems.Add(new UpdateProblem(
                "updates_ended",
                $"The licence covers updates released until {through:yyyy-MM-dd}; this one is of {release.ReleasedAt:yyyy-MM-dd}.")
            { Arguments = [through.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), release.ReleasedAt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)] });

        // One problem per incompatible plug-in; its reason is both message and sole argument.
        foreach (var plugin in keptPlugins)
            if (PluginLoader.Incompatible(plugin, release.Version) is { } reason)
                problems.Add(new UpdateProblem("plugin_incompatible", reason)
                { Arguments = [reason] });

        return problems;
    }
}
