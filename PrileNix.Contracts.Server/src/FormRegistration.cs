using PrileNix.Contracts.Forms;

namespace PrileNix.Contracts.Server;

/// <summary>
/// Source-generates a <see cref="FormSchemaResponse"/> so the CLIENT can render the form (schema-driven UI,
/// proposal 168): where each field sits, its labels, its editor (including a select's allowed values), and
/// whether the end-user may edit it. Registration is free of operation names — rendering is the client's job.
/// </summary>
public sealed class FormRegistration
{
    /// <summary>Unique key for this form, for example <c>"catalog.product.card"</c>.</summary>
    public required string Key { get; init; }

    /// <summary>Localization key for the form title.</summary>
    public required string TitleKey { get; init; }

    /// <summary>
    /// Entity this form edits (for example <c>"Product"</c>) — lets other plugins augment it via
    /// <c>Extends(...).Field(...)</c>. Builder/generator forms; omit for a bespoke parametric form.
    /// </summary>
    public string? EntityKey { get; init; }

    /// <summary>
    /// The form has custom fields (generated from <c>EntityKey</c>). Kept as a flag so the side effect stays
    /// value-equatable (the lists are read from the registry, not stored).
    /// </summary>
    public bool HasPage { get; set; }

    /// <summary>Plugin-augmented sections (appended below the structural ones), in registration order.</summary>
    public List<FormSectionRegistration> Sections { get; } = [];

    /// <summary>
    /// The form's top-level tabs, in registration order. Empty keeps the flat, single-column layout; once any
    /// are registered, every section / custom field is assigned to one (see <see cref="FormSectionRegistration.Tab"/>),
    /// falling back to the first tab when unassigned. Tab order is the client's navigation order.
    /// </summary>
    public List<FormTabRegistration> Tabs { get; } = [];

    /// <summary>
    /// Read-only fields shown as a primary-header <b>pin band</b> above the tabs. Each pinned field is also
    /// excluded from its section; when <i>editable</i> it carries a one-click overlay editor. Null = nothing
    /// pinned.
    /// </summary>
    public PinnedFields? Pinned { get; set; }
}
