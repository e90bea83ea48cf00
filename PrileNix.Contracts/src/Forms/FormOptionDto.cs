namespace PrileNix.Contracts.Forms;

/// <summary>One choice for a dropdown-type form field — the stored value plus how to show it. Exactly
/// one of the two: <c>LabelKey</c> resolves against the contributing entry's own resource class, or
/// <c>Labels</c> carries inline per-language text for cases with no single resource (an enum's own
/// display names, say).</summary>
public sealed record FormOptionDto(
    string Value,
    string? LabelKey = null,
    IReadOnlyDictionary<string, string>? Labels = null);
