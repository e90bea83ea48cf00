/*
 * Parses, orders and prints semantic versions. TryParse trims the text, drops a leading v, checks
 * and discards build metadata, splits off the prerelease, then reads one to three numeric parts
 * into a new instance; Parse wraps it and throws FormatException on failure. CompareTo orders by
 * major, minor, patch and then prerelease identifiers, and Equals and every operator go through
 * it.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace PrileNix.Contracts.Plugins;

/// <summary>A version <c>major.minor.patch[-prerelease][+build]</c>, ordered by SemVer 2.0 precedence
/// (build metadata is ignored). Minor and patch may be left out and then count as 0.</summary>
public sealed class SemanticVersion : IComparable<SemanticVersion>, IEquatable<SemanticVersion>
{
    public SemanticVersion(int major, int minor = 0, int patch = 0, string? prerelease = null)
    {
        Major = major;
        Minor = minor;
        Patch = patch;
        // An empty prerelease is kept as null, so a version built with "" equals and prints like
        // one built without it.
        Prerelease = string.IsNullOrEmpty(prerelease) ? null : prerelease;
    }

    public int Major { get; }
    public int Minor { get; }
    public int Patch { get; }
    public string? Prerelease { get; }

    public static SemanticVersion Parse(string text)
        => TryParse(text, out var version) ? version : throw new FormatException($"'{text}' is not a version.");

    public static bool TryParse([NotNullWhen(true)] string? text, [NotNullWhen(true)] out SemanticVersion? version)
    {
        version = null;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var s = text.Trim();
        // Only one leading v or V is dropped: "v1.2" parses as 1.2.0.
        if (s[0] is 'v' or 'V') s = s[1..];
        // Cutting at '+' first keeps a dash inside build metadata, as in 1.0.0+build-7, from being
        // read as a prerelease; the metadata is only validated, never stored.
        var plus = s.IndexOf('+');
        if (plus >= 0)
        {
            if (!ValidIdentifiers(s[(plus + 1)..])) return false;
            s = s[..plus];
        }
        string? prerelease = null;
        // The first dash starts the prerelease, so "1.0.0-rc-1" has prerelease rc-1.
        var dash = s.IndexOf('-');
        if (dash >= 0)
        {
            prerelease = s[(dash + 1)..];
            if (!ValidIdentifiers(prerelease)) return false;
            s = s[..dash];
        }
        var parts = s.Split('.');
        if (parts.Length is < 1 or > 3) return false;
        var numbers = new int[3];
        for (var i = 0; i < parts.Length; i++)
        {
            // IsNumber rejects empty parts and leading zeros such as "01"; NumberStyles.None
            // rejects signs and spaces; int.TryParse fails on values too large for int.
            if (!IsNumber(parts[i]) || !int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i]))
                return false;
        }
        version = new SemanticVersion(numbers[0], numbers[1], numbers[2], prerelease);
        return true;
    }

    // A numeric part has no leading zero, except "0" itself.
    private static bool IsNumber(string part)
        => part.Length > 0 && part.All(char.IsAsciiDigit) && (part.Length == 1 || part[0] != '0');

    private static bool ValidIdentifiers(string text)
        => text.Length > 0 && text.Split('.').All(p => p.Length > 0 && p.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'));

    public int CompareTo(SemanticVersion? other)
    {
        // Any version ranks above null, which also makes Equals(null) false.
        if (other is null) return 1;
        var c = Major.CompareTo(other.Major);
        if (c == 0) c = Minor.CompareTo(other.Minor);
        if (c == 0) c = Patch.CompareTo(other.Patch);
        if (c != 0) return c;
        // A version without a prerelease ranks above any prerelease of it.
        if (Prerelease is null || other.Prerelease is null)
            return Prerelease is null ? (other.Prerelease is null ? 0 : 1) : -1;
        var mine = Prerelease.Split('.');
        var theirs = other.Prerelease.Split('.');
        for (var i = 0; i < Math.Min(mine.Length, theirs.Length); i++)
        {
            var a = mine[i];
            var b = theirs[i];
            var aNumeric = a.All(char.IsAsciiDigit);
            var bNumeric = b.All(char.IsAsciiDigit);
            // Numeric identifiers compare by length, then digit by digit, so alpha.2 ranks below
            // alpha.10 without parsing; a numeric identifier ranks below an alphanumeric one.
            c = (aNumeric, bNumeric) switch
            {
                (true, true) => a.Length != b.Length ? a.Length.CompareTo(b.Length) : string.CompareOrdinal(a, b),
                (true, false) => -1,
                (false, true) => 1,
                _ => string.CompareOrdinal(a, b)
            };
            if (c != 0) return c;
        }
        // All shared identifiers are equal here, so more identifiers ranks higher: 1.0.0-alpha is
        // below 1.0.0-alpha.1.
        return mine.Length.CompareTo(theirs.Length);
    }

    public bool Equals(SemanticVersion? other) => CompareTo(other) == 0;
    public override bool Equals(object? obj) => obj is SemanticVersion other && Equals(other);
    /// <summary>
    /// Matches Equals: versions compare equal only when their numbers and prerelease strings are
    /// identical.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Major, Minor, Patch, Prerelease);
    /// <summary>
    /// Always three numbers and never build metadata, so "v1.2+x" prints as 1.2.0.
    /// </summary>
    public override string ToString() => $"{Major}.{Minor}.{Patch}" + (Prerelease is null ? "" : "-" + Prerelease);

    public static bool operator ==(SemanticVersion? a, SemanticVersion? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(SemanticVersion? a, SemanticVersion? b) => !(a == b);
    public static bool operator <(SemanticVersion a, SemanticVersion b) => a.CompareTo(b) < 0;
    public static bool operator >(SemanticVersion a, SemanticVersion b) => a.CompareTo(b) > 0;
    public static bool operator <=(SemanticVersion a, SemanticVersion b) => a.CompareTo(b) <= 0;
    public static bool operator >=(SemanticVersion a, SemanticVersion b) => a.CompareTo(b) >= 0;
}
