namespace PrileNix.Contracts.Lists;

/// <summary>
/// Visual treatment emitted by a matching rule. Every facet is optional — <see cref="ListRuleColor.Default"/> /
/// <see langword="false"/> / <see langword="null"/> means "keep the renderer's default" — so a style can recolour
/// just the text, just the background, or both.
/// </summary>
/// <remarks>
/// Color is deliberately a THEME token, never a CSS colour or colour name: the same ruleset must look right on
/// both the light and the dark Metronic themes, and must be rejected — not repaired — if someone injects
/// <c>url(javascript:...)</c> into what is meant to be a background. The web layer maps each token to its own
/// Metronic contextual class (badge-*, bg-*, text-*).
/// </remarks>
public sealed record ListRuleStyle(
    ListRuleColor Text = ListRuleColor.Default,
    ListRuleColor Background = ListRuleColor.Default,
    bool Bold = false,
    bool Italic = false,
    ListRuleColor? Badge = null,
    ListRuleIcon Icon = ListRuleIcon.None);
