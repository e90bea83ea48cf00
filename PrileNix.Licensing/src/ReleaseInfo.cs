using System.Text.RegularExpressions;

namespace PrileNix.Licensing;

/// <summary>
/// What a release TELLS the operator before it is applied (B30): what the version is, whether it
/// is a stable release or a pre-release, and one short page in release.json (stamped inside the
/// signature).
/// </summary>
/// <param name="Version">The release's version.</param>
/// <param name="Channel">"Stable" or "Pre-release". One vocabulary for the overseer's log line and the operator page.</param>
/// <param name="ReleasedAt">The build's date.</param>
/// <param name="Notes">The short release page in Markdown — highlights, not a changelog.</param>
/// <param name="MinimumFrom">The host version whose image this release may be applied ON (B28).</param>
/// <param name="BaseImage">The base a host image is built on, as it is PINNED (B22/B29).</param>
public sealed record ReleaseInfo(
    string Version,
    string Channel,
    DateOnly ReleasedAt,
    string? Notes = null,
    string? MinimumFrom = null,
    string? BaseImage = null)
{
    /// <summary>A pinned container-image reference: a registry path with a lower-case digest (B29).
    /// A tag or bare name is not a pin — the fact a package is verified against must be a content address.</summary>
    public static bool IsBaseImage(string image)
        => Regex.IsMatch(image, "^[a-z0-9][a-z0-9._/:-]*@sha256:[0-9a-f]{64}$");
}
