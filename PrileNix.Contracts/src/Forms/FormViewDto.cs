/*
 * Immutable form view record that ties an entity key to its sections, with Source defaulting to
 * Factory.
 */
using System.Collections.Generic;

namespace PrileNix.Contracts.Forms;

public sealed record FormViewDto(
    string Key,
    string TitleKey,
    string EntityKey,
    IReadOnlyList<FormSectionDto> Sections,
    FormViewSource Source = FormViewSource.Factory,
    string? GroupName = null)
{
    /// <summary>
    /// Defaults to an empty array, not null, when no tabs are set.
    /// </summary>
    public IReadOnlyList<FormTabDto> Tabs { get; init; } = System.Array.Empty<FormTabDto>();

    public PinnedFields? Pinned { get; init; }
}
