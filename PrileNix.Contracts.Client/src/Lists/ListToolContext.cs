using PrileNix.Contracts.Lists;

namespace PrileNix.Contracts.Client.Lists;

/// <summary>What a tool sees of the page it was opened over — the listing's key, title and schema, the view
/// being shown, and the export formats on offer.</summary>
public sealed record ListToolContext(
    string ListKey,
    string Title,
    ListSchemaDto Schema,
    ListExportRequest View,
    IReadOnlyList<ListExportFormat> ExportFormats);
