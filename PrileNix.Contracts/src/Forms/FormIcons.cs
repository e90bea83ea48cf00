namespace PrileNix.Contracts.Forms;

/// <summary>
/// The icon a form section or an empty state can show — the allowlist the server stores.
///
/// Icons live in Contracts and no longer only in the designer's JavaScript, because a
/// <see cref="SectionLayout"/> is validated here: holding this list server-side is what
/// lets the server drop an icon the client invented, instead of the template trying to
/// resolve a name to a file.
///
/// <c>down</c> is absent on purpose — it belongs to the grids' filter controls, which go
/// through their own icon component with its own path helper.
/// </summary>
public static class FormIcons
{
    /// <summary>
    /// The grouping is only for reading. IsKnown checks membership alone, so the order means
    /// nothing to the server.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        // section headers
        "description", "settings", "comment-show", "sum",
        // empty states
        "eye", "clock", "day", "circle-info", "warning", "group-1",
        // the view-form header
        "print", "notification", "check", "copy", "search", "export", "edit", "send", "download", "open-link"
    ];

    /// <summary>
    /// Null gives false rather than throwing. The match is ordinal and case-sensitive, so "Edit" is
    /// not known.
    /// </summary>
    public static bool IsKnown(string icon) => icon is not null && All.Contains(icon);
}
