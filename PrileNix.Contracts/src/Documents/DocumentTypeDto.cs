namespace PrileNix.Contracts.Documents;

//
// ------------------------------
// A numbered document type, shipped or tenant-created, and what its sequence
// holds now.
// ------------------------------
//
public sealed record DocumentTypeDto(
    string Key,
    string TitleKey,
    DocumentKind Kind,
    string Symbol,
    string Format,
    NumberingPeriod Period,
    string DefaultSymbol,
    string DefaultFormat,
    NumberingPeriod DefaultPeriod,
    string NextNumber)
{
    /// <summary>
    /// Empty rather than null when a type has no variants.
    /// </summary>
    public IReadOnlyList<DocumentTypeOptionDto> Options { get; init; } = [];

    //
    // ------------------------------
    // Optional refunds have no Settings switch; they are enabled by their
    // options instead.
    // ------------------------------
    //
    public bool CanDisable { get; init; }

    /// <summary>
    /// Defaults to on, so a type built without this flag reads as enabled.
    /// </summary>
    public bool Enabled { get; init; } = true;

    public string? Follows { get; init; }

    public NumberingScope Scope { get; init; }

    public NumberingScope DefaultScope { get; init; }

    /// <summary>
    /// Unless set, a type offers only company-wide counting: the default list holds Company alone.
    /// </summary>
    public IReadOnlyList<NumberingScope> Scopes { get; init; } = new[] { NumberingScope.None };

    //
    // ------------------------------
    // The per-register scope is irreversible once a sale exists, so the UI
    // asks before switching to it.
    // ------------------------------
    //
    public bool PerRegister { get; init; }
}
