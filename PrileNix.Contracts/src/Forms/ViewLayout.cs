/*
 * Immutable records that describe a form view's layout as sections, with optional tab pages and
 * pinned fields.
 */
namespace PrileNix.Contracts.Forms;

/// <summary>
/// Only Key is required; every other member defaults to null.
/// </summary>
public sealed record ViewLayoutTab(
    string Key,
    IReadOnlyDictionary<string, string>? Labels = null,
    string? LabelKey = null,
    string? Icon = null,
    ViewCondition? VisibleWhen = null);

/// <summary>
/// Version defaults to 2 and Tabs to false.
/// </summary>
public sealed record ViewLayout(
    string FormKey,
    IReadOnlyList<ViewLayoutSection> Sections,
    int Version = 2,
    bool Tabs = false,
    IReadOnlyList<ViewLayoutTab>? TabPages = null,
    PinnedFields? Pinned = null);
