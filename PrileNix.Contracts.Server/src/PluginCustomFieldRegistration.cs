using PrileNix.Contracts.Forms;

namespace PrileNix.Contracts.Server;

/// <summary>
/// A plugin-declared custom field on another plugin's form (proposals 109 + 162): a row in the EAV custom-field
/// framework (last wins on <c>(EntityKey, Key)</c>), which the form generator renders into the card like any other
/// field. A plugin never edits the owning plugin.
/// </summary>
/// <remarks>
/// <para>
/// <b>Entity + placement</b> — <c>EntityKey</c> is the open-set string the generator / framework match
/// (<c>"Product"</c>, <c>"ParametricProduct"</c>, <c>"Order"</c>, <c>"Fund"</c>, <c>"Service"</c>, <i>"Price"</i>…).
/// <c>Section</c>: <c>""</c> puts the field in the entity's main body (<c>Products</c> maps <c>Product</c> /
/// <c>ParametricProduct</c> to the <c>SKU</c> catalog properties step); a non-empty value targets a titled section
/// (the parametric <c>"specialization"</c>; entities with no fixed body, e.g. <c>Supplier</c>, put custom fields in
/// their own section). <c>ParentKey</c>: set for a <b>nested</b> field (a list-entity property, e.g. an Indicators
/// material reading) — its <c>EntityKey</c>/<c>Section</c> follow the OWNING entity/section and it appears only
/// inside that parent list option. (The earlier <c>ProductLink</c> kind is retired — its dependency is
/// <see cref="AppliesWhen"/>, which works from any section.)
/// </para>
/// <para>
/// <b>Behaviour</b> — <c>Required</c> makes the field mandatory (the form generator's required-ness). The optional
/// <see cref="Rules"/> constrain save-time values (min/max, regex, enum). <see cref="AppliesWhen"/> shows the field
/// only when another field matches (e.g. a Fabric-on-Indicators link only on a fabric portal). <c>Editable</c> is
/// <b>derived</b> (<c>FormField.Pin</c> is null → an editable overlay control), not a per-declaration flag.
/// </para>
/// <para>
/// Authorization is the DB-first authorized form endpoint — there is no per-field
/// permission token. Validation runs server-side on the typed envelope (two-tier: <b>off = no checking</b>; where a
/// feature is enabled, bad <i>user</i> data — a portal operation — is a 400 ProblemDetails, and malformed
/// <i>developer</i> input — a proxy contract — throws). Values are stored as <c>string?</c> with the declared
/// <c>Type</c>; list-typed fields (<c>MultiSelectAsync</c>/<c>Grouped</c>) are a semicolon-joined set.
/// </para>
/// </remarks>
public sealed record PluginCustomFieldRegistration(
    string OwnerPlugin,
    string EntityKey,
    string Key,
    CustomFieldType Type,
    string LabelKey,
    bool Required,
    IReadOnlyList<FormOptionDto> Options)
{
    /// <summary>Show the field only when this matches — a <see cref="FieldCondition"/> on any field by key (any entity / section / parent list).</summary>
    public FieldCondition? AppliesWhen { get; init; }

    /// <summary>Optional validation rules; surfaced on the schema for the one-code generator to build validators.</summary>
    public CustomFieldRules? Rules { get; init; }

    /// <summary>
    /// The <b>only</b> way <see cref="Options"/> is read — the one sanctioned dictionary plugin boundary. Null leaves the
    /// option set <b>closed</b> (its <see cref="Options"/> / a localization key), so a statically-known field (e.g.
    /// Fabric's Quality-class <i>link</i> singleSelect) is unaffected and never needs this. Names a registered
    /// <c>DictionaryDefinition</c> by key (<c>"QualityClass"</c>, <c>"QualityFamily"</c>, <c>"ProductGroup"</c>,
    /// <c>"FabricPortal"</c>, <c>"DesignCategory"</c>) owned by the dictionaries plugin (PrileNix.Dictionaries) — the
    /// canonical reference data. When set, the engine resolves the live values to this field's option set at read-time
    /// (a captured <c>IServiceProvider.GetRequiredKeyedService&lt;IDictionaryValuesProvider&gt;(Dictionary)</c> —
    /// host-service policy: only the dictionary key is stored, never the values), projected per the
    /// <b>effective editor</b> (singleSelect → one option; multiSelectAsync → many, joined on save): a <i>FilteredList</i>
    /// → <c>Grouped</c> sections (<c>IGroupableDictionary</c> features), a <i>ValueList</i> → a flat closed set, an
    /// <i>ExternalList</i> → an <c>AsyncCatalog</c> (its rows remain data-driven). The build-time pagelets and the runtime
    /// form then read <i>the same</i> definitions, a new definition is a definition-only change (no form edit), and the
    /// closed-set save-guard enforces membership. Reference data / I/O stays in the structural host (<c>IEnumSource → ICatalog</c>);
    /// this is the only way a plugin (or, for a mixed list, Fabric's enum-list panels) consumes it.
    /// </summary>
    public string? Dictionary { get; init; }
}
