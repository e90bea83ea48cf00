/*
 * Describes one form section: its fields, optional labels, tab, layout, fixed flag and visibility
 * condition.
 */
namespace PrileNix.Contracts.Forms;

/// <summary>
/// Only Key, LabelKey and Fields are required.
/// </summary>
public sealed record FormSectionDto(
    string Key,
    string LabelKey,
    IReadOnlyList<FormFieldDto> Fields,
    IReadOnlyDictionary<string, string>? Labels = null,
    string? Tab = null,
    SectionLayout? Layout = null,
    bool Fixed = false,
    ViewCondition? VisibleWhen = null);
