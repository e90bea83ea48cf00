using PrileNix.Contracts.Forms;

namespace PrileNix.Contracts.Server;

/// <summary>A field of a <see cref="FormSectionRegistration"/>.</summary>
public sealed record FormFieldRegistration(
    string Key,
    string LabelKey,
    FormEditor Editor,
    bool Locked,
    IReadOnlyList<FormOptionDto>? Options,
    int ColumnSpan,
    string? OptionsEndpoint = null)
{
    /// <summary>Explicit width of the field's editor, or null for the default.</summary>
    public FieldWidth? Width { get; init; }

    /// <summary>The field starts a new row.</summary>
    public bool NewRow { get; init; }

    /// <summary>The field is joined to the previous one.</summary>
    public bool Joined { get; init; }

    /// <summary>Relative column weight within its row.</summary>
    public int Weight { get; init; } = 1;

    /// <summary>The field must be filled in.</summary>
    public bool Required { get; init; }
}
