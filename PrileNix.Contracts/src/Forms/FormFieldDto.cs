namespace PrileNix.Contracts.Forms;

/// <summary>One field of a rendered form. The portal draws it without knowing which entity it
/// belongs to — the same shape whether it is a built-in column or a custom field.</summary>
public sealed record FormFieldDto(
    string Key,
    string LabelKey,
    FormEditor Editor,
    bool Locked = false,
    bool Hidden = false,
    bool IsCustom = false,
    bool Required = false,
    IReadOnlyList<FormOptionDto>? Options = null,
    IReadOnlyDictionary<string, string>? Labels = null,
    int ColumnSpan = 1,
    string? OptionsEndpoint = null)
{
    /// <summary>An explicit width for the cell, or <c>null</c> when the layout decides it.</summary>
    public FieldWidth? Width { get; init; }

    /// <summary>Start on a fresh row instead of flowing beside the previous cell.</summary>
    public bool NewRow { get; init; }

    /// <summary>Stay on the previous cell's row even if there is room to the right of it — the way the
    /// surname sits next to the forename.</summary>
    public bool Joined { get; init; }

    /// <summary>Ordering hint inside a table row; lower comes first.</summary>
    public int Weight { get; init; } = 1;

    /// <summary>Which portal control draws the cell — <c>null</c> when the layout derives it from
    /// <see cref="Editor"/>. Distinct from the editor because two very different things both value as
    /// an integer (an amount and a count): the engine needs to know which it is, and the portal needs to
    /// know which validation and which mask to draw — without a title guessing at the field's NAME.
    /// The editor follows from the kind, never the reverse, because a definition says
    /// what it IS and the portal decides how to ask for it.</summary>
    public FormElementKind? Element { get; init; }

    /// <summary>One label per panel that owns this column — so the help <em>on</em> a reused
    /// column reads in its panel's terms, not the first panel's. The engine attaches it the same
    /// per-panel way the label is attached, so reuse across panels costs nothing.</summary>
    public IReadOnlyDictionary<string, string>? Help { get; init; }

    /// <summary>Fixed input constraints the portal enforces as the value is typed — length bounds,
    /// numeric range, whole-number — surfaced from the definition at layout time. <c>null</c> for a
    /// lookup or a group, which carry no constraints of their own. These are catch-early
    /// rules: the server re-enforces them and still governs; they never loosen the
    /// hard ceilings. The entry/display snapshots deliberately omit them — a captured value does not
    /// describe how it was once allowed to be keyed.</summary>
    public CustomFieldRules? Rules { get; init; }
}

/// <summary>The fixed input constraints of a native custom field, shaped for the portal to enforce as
/// the value is typed. Every member is optional: a field states only the constraints its type carries —
/// text length, numeric range, whole-number. Mirrors the admin definition's
/// <c>CustomFieldDefinitionDto.Rules</c> at layout time.</summary>
public sealed record CustomFieldRules
{
    /// <summary>
    /// Null when the field states no edit permission; an unstated constraint stays null rather than
    /// taking a default.
    /// </summary>
    public string? EditPermission { get; init; }

    /// <summary>
    /// Stated independently of EditPermission; either may be set without the other.
    /// </summary>
    public string? ViewPermission { get; init; }

    /// <summary>
    /// Lower bound of the numeric range; null leaves that side open. Held as a decimal so one bound
    /// type serves both amounts and counts, with WholeNumber set when only integers are accepted.
    /// </summary>
    public decimal? Min { get; init; }

    /// <summary>
    /// Upper bound; null leaves it open. Nothing here checks it against Min, so the pair arrives
    /// exactly as the definition states it.
    /// </summary>
    public decimal? Max { get; init; }

    /// <summary>
    /// Defaults to false, so a field that does not state it accepts fractional values between Min
    /// and Max.
    /// </summary>
    public bool WholeNumber { get; init; }
}
