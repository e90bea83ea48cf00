namespace PrileNix.Contracts.Branding;

/// <summary>White-label identity.</summary>
public sealed record BrandInfo(
    string Key,
    string Name,
    string MarkLead,
    string MarkTail,
    string Accent,
    string AccentDark,
    string Url,
    string? ChangelogFrom = null)
{
    /// <summary>
    /// Each property is initialised from its parameter. FilePrefix reads the Key parameter once, so
    /// a `with { Key = ... }` leaves FilePrefix unchanged.
    /// </summary>
    public string Key { get; init; } = Key;
    public string Name { get; init; } = Name;
    public string MarkLead { get; init; } = MarkLead;
    public string MarkTail { get; init; } = MarkTail;
    public string Accent { get; init; } = Accent;
    public string AccentDark { get; init; } = AccentDark;
    public string Url { get; init; } = Url;

    /// <summary>
    /// Changelog entries at or below this release describe the bundle the
    /// brand was cut from, not its releases (a Mellara.eu cut of X.Y.Z
    /// is the PrileNix X.Y.Z bundle with renamed chrome), so they are
    /// hidden for it. <c>null</c> for PrileNix itself.
    /// </summary>
    public string? ChangelogFrom { get; init; } = ChangelogFrom;

    /// <summary>
    /// Release-asset prefix, default: the key, lowercased. It is set
    /// explicitly where the two differ.
    /// </summary>
    public string FilePrefix { get; init; } = Key.ToLowerInvariant();

    /// <summary>The <see cref="FilePrefix"/> of a key, the default brand's
    /// for an unknown one.</summary>
    public static string FilePrefixOf(string brandKey) => Find(brandKey).FilePrefix;

    public static BrandInfo PrileNix { get; } = new(
        "PrileNix",
        "PrileNix",
        "SyvaRio",
        "CRM",
        "#0f6cbd",
        "#479ef5",
        "https://prilenix.example");

    public static BrandInfo Mellara { get; } = new(
        "Mellara.eu",
        "Mellara.eu",
        "Mellara",
        ".eu",
        "#1f8a5b",
        "#4cc38a",
        "https://mellara.example",
        "2027.1")
    {
        FilePrefix = "mellara",
    };

    /// <summary>
    /// Static initialisers run in textual order, so PrileNix and Mellara must stay above All or All
    /// would capture nulls.
    /// </summary>
    public static IReadOnlyList<BrandInfo> All { get; } = [PrileNix, Mellara];

    /// <summary>Configuration key naming a brand from <see cref="All"/>.</summary>
    public const string ConfigurationKey = "Branding:Brand";

    /// <summary>The literal product name as it stands in the source. <see cref="Apply"/> rewrites exactly these strings.</summary>
    public const string DefaultName = "PrileNix";

    public bool IsDefault => Key == PrileNix.Key;

    /// <summary>
    /// The key is trimmed and matched ignoring case; null, blank or unknown keys fall back to
    /// PrileNix.
    /// </summary>
    public static BrandInfo Find(string? key)
        => All.FirstOrDefault(b => string.Equals(b.Key, key?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? PrileNix;

    /// <summary>The release an app version names - <c>2027.1.1.0</c>
    /// carries the tag <c>2027.1.1</c>, the assemblies append a 0.</summary>
    private static Version? Number(string? version)
    {
        var dash = version?.Split('-', '+')[0].Trim();
        // A missing build (-1) becomes 0 and the revision is dropped: 2027.1 gives 2027.1.0, and
        // 2027.1.1.0 gives 2027.1.1.
        return Version.TryParse(dash, out var v) ? new Version(v.Major, v.Minor, Math.Max(0, v.Build)) : null;
    }

    /// <summary>Whether the changelog drops this entry for this brand.</summary>
    public bool HidesChangesOf(string? version)
    {
        // A null ChangelogFrom or an unparseable version always keeps the entry.
        if (ChangelogFrom is null || Number(version) is not { } entry || Number(ChangelogFrom) is not { } from)
        {
            return false;
        }

        // For Mellara, 2027.1 counts as 2027.1.0: 2027.1.0 and older are hidden, and 2027.1.1 is
        // shown.
        return entry <= from;
    }

    /// <summary>Rewrites the product name for a brand.</summary>
    public string Apply(string text)
        => IsDefault ? text : text.Replace(DefaultName, Name, StringComparison.Ordinal);
}
