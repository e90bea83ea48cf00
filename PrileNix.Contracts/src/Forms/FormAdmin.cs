// Admin wire contracts: layouts, schema view, and import/export payloads.

namespace PrileNix.Contracts.Forms;

/// <summary>One layout group within a view: its members and display order.</summary>
public sealed record ViewGroupLayout(
    Guid GroupId,
    string GroupName,
    int Priority,
    FormViewDto View);

/// <summary>All layout groups (with members) plus the full entity schema.</summary>
public sealed record FormAdminDto(
    FormViewDto Factory,
    FormViewDto Company,
    IReadOnlyList<ViewGroupLayout> Groups,
    IReadOnlyList<CustomFieldDto> CustomFields);

/// <summary>A portable view definition: layout + the custom fields it needs.</summary>
public sealed record ViewExport(
    ViewLayout Layout,
    IReadOnlyList<CustomFieldDto> CustomFields,
    int Version = 2);

/// <summary>
/// Result of importing a view definition. Missing custom fields are created and
/// surfaced in <paramref name="CreatedCustomFields"/>; layout entries that
/// reference unresolved keys are dropped and listed as <c>key:reason</c>.
/// </summary>
public sealed record ViewImportResponse(
    FormViewDto View,
    IReadOnlyList<string> RemovedFields,
    IReadOnlyList<string> CreatedCustomFields);
