using PrileNix.Contracts.Lists;

namespace PrileNix.Contracts.Client.Lists;

// What the filter panel shows: the available filter sets, the chosen one and the values being edited.
public sealed record ListPanelState(
    ListFilterSetsResponse Sets,
    // The chosen set; `null` is none.
    Guid? SetId,
    // The values the panel's fields read and write while it edits.
    IReadOnlyList<ListPanelValue> Values);
