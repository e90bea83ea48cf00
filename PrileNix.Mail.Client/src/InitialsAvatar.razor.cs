using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace PrileNix.Mail.Client;

/// <summary>
/// An avatar showing the person's initials on a stable colour derived from their
/// address or name — the same correspondent always gets the same colour.
/// </summary>
public class InitialsAvatar : ComponentBase
{
    [Parameter] public string? Name { get; set; }
    [Parameter] public string? Email { get; set; }
    [Parameter] public int Size { get; set; } = 32;

    /// <summary>
    /// Email wins over Name even when it is empty but not null. Trimming and lower-casing give case
    /// or spacing variants of one address the same colour.
    /// </summary>
    private string Key => (Email ?? Name ?? "").Trim().ToLowerInvariant();

    /// <summary>
    /// The palette of avatar background colours.
    /// </summary>
    private static readonly string[] Palette =
    [
        "#b91c1c", "#c2410c", "#a16207", "#4d7c0f", "#15803d", "#0f766e",
        "#0e7490", "#1d4ed8", "#4338ca", "#6d28d9", "#a21caf", "#be185d"
    ];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "app-avatar");
        // Font size is 40% of Size, e.g. 32 gives 12.8px. Invariant culture keeps the decimal
        // separator a dot.
        builder.AddAttribute(2, "style", "background: " + Color(Key) + "; width: " + Size + "px; height: " + Size
            + "px; font-size: " + (Size * 0.4).ToString(CultureInfo.InvariantCulture) + "px");
        builder.AddAttribute(3, "aria-hidden", "true");
        builder.AddContent(4, Initials(Name, Email));
        builder.CloseElement();
    }

    /// <summary>Stable colour for a key — FNV-1a so it never changes between runs or builds.</summary>
    public static string Color(string key)
    {
        uint hash = 2166136261;
        // uint multiplication wraps in the default unchecked context, as FNV-1a needs. It hashes
        // UTF-16 chars, not bytes.
        foreach (char c in key) hash = (hash ^ c) * 16777619;
        // Reordering or resizing Palette re-colours every correspondent.
        return Palette[hash % Palette.Length];
    }

    /// <summary>Up to two initials — first letters of the first and last word, or "?" when there is none.</summary>
    public static string Initials(string? name, string? email)
    {
        var words = Words(name);
        // With no usable name, the part of the address before @ is used, with dots, underscores
        // and hyphens as word breaks: "sales.team@…" gives "ST".
        if (words.Count == 0 && !string.IsNullOrWhiteSpace(email))
            words = Words(email.Split('@')[0].Replace('.', ' ').Replace('_', ' ').Replace('-', ' '));

        return words.Count switch
        {
            0 => "?",
            1 => words[0][..1].ToUpperInvariant(),
            _ => ($"{words[0][0]}{words[^1][0]}").ToUpperInvariant()
        };
    }

    /// <summary>
    /// Splits on spaces only, strips punctuation inside each word and drops words that end up
    /// empty, so "(Sales)" counts as "Sales" and "&amp;" vanishes.
    /// </summary>
    private static List<string> Words(string? text) =>
        (text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(w => new string(w.Where(char.IsLetterOrDigit).ToArray()))
            .Where(w => w.Length > 0)
            .ToList();
}
