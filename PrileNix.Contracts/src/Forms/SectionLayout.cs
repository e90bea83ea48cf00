namespace PrileNix.Contracts.Forms;

/// <summary>
/// How one section of a form is arranged. Additive and optional: a section submitted
/// without one renders exactly as it always did.
/// </summary>
public sealed record SectionLayout(
    int Columns = 2,
    SectionArrangement Arrangement = SectionArrangement.Grid,
    SectionWidth Width = SectionWidth.Full,
    bool Collapsed = false,
    FieldLabelPosition Labels = FieldLabelPosition.Top,
    LabelWidth LabelWidth = LabelWidth.Medium,
    SectionTone Tone = SectionTone.None)
{
    /// <summary>
    /// Same values a parameterless constructor gives: two columns in a grid, full width, expanded,
    /// top labels at medium width, no tone. Each is already in range, so Clean returns it
    /// unchanged.
    /// </summary>
    public static readonly SectionLayout Default = new();

    /// <summary>
    /// Clamp a stored value back into range. Anything read from the database goes through
    /// here, so a hand-edited row cannot make the renderer divide by zero.
    /// </summary>
    public SectionLayout Clean() => this with
    {
        Columns = Math.Clamp(Columns, 1, 4),
        Arrangement = Enum.IsDefined(Arrangement) ? Arrangement : SectionArrangement.Grid,
        Width = Enum.IsDefined(Width) ? Width : SectionWidth.Full,
        Labels = Enum.IsDefined(Labels) ? Labels : FieldLabelPosition.Top,
        LabelWidth = Enum.IsDefined(LabelWidth) ? LabelWidth : LabelWidth.Medium,
        Tone = Enum.IsDefined(Tone) ? Tone : SectionTone.None
    };

}
