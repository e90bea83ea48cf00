using PrileNix.Contracts.Documents;

namespace PrileNix.Infrastructure.Persistence;

/// <summary>
/// Part of a company's document numbering setup: the symbol, the format, the
/// period and the scope of one document type, edited under Settings.
/// </summary>
public sealed class DocumentTypeEntry
{
    public required string Key { get; set; }
    public string Symbol { get; set; } = "";
    public string Format { get; set; } = "";
    public NumberingPeriod Period { get; set; }
    /// <summary>
    /// Null when no scope is set, unlike Period, which always holds a value.
    /// </summary>
    public NumberingScope? Scope { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>
/// A document type switched off rather than deleted: numbers it has already
/// issued stay valid and its counter keeps its history, so switching it back on later
/// cannot hand out a number that was used. The row's presence is the switch.
/// </summary>
public sealed class DisabledDocumentTypeEntry
{
    public required string Key { get; set; }
    public DateTimeOffset DisabledAt { get; set; }
}
