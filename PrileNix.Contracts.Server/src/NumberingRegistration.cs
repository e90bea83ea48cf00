using PrileNix.Contracts.Documents;

namespace PrileNix.Contracts.Server;

/// <summary>
/// Declares a document type (and its format, scope and numbering period).
/// </summary>
/// <param name="Follows">
/// Optional sibling draw sequence to absorb: the sequences of every type it follows are
/// merged into this one. Use for an interconvertible pair that must share one counter,
/// e.g. Sales and Return.
/// </param>
public sealed record DocumentTypeRegistration(string Key, string TitleKey, DocumentKind Kind,
    string Symbol, string Format, NumberingPeriod Period,
    bool Scoped = false, bool CanDisable = false, string? Follows = null);

/// <summary>
/// Declares a document-type option seeded into a branch's settings — the option's values
/// are the document types it resolves.
/// </summary>
public sealed record DocumentTypeOptionRegistration(string Key, string LabelKey,
    bool Default, IReadOnlyList<string> DocumentTypes);

/// <summary>Declares a fixed option seeded into a branch's settings with its own values.</summary>
public sealed record DocumentTypeFixedOptionRegistration(string Key,
    IReadOnlyList<string> DocumentTypes);

/// <summary>A numbering scope offered as a settings value. Belongs to a module, like
/// <see cref="DocumentTypeRegistration"/>; <see cref="Name"/> is the localized value label.
/// </summary>
public sealed record DocumentScope(string Scope, string Name);

/// <summary>Declares which scopes a document type may be numbered over (default + allowed set,
/// where the default is allowed by definition).</summary>
public sealed record DocumentTypeNumberingRegistration(string Key,
    NumberingScope Default, IReadOnlyList<NumberingScope> Allowed);

/// <summary>Where a document operates — its point of sale and warehouse — passed at
/// generation so a <see cref="NumberingScope.PointOfSale"/> or
/// <see cref="NumberingScope.Warehouse"/> numbering quotes the current one's counter.
/// </summary>
public sealed record NumberingContext
{
    /// <summary>
    /// Quoted only when the document type is numbered over the point-of-sale scope, and null when
    /// the document has none. The default context-taking NextAsync drops the whole context and
    /// draws as if none were given, so these values count only where an implementation overrides
    /// that overload.
    /// </summary>
    public string? PointOfSale { get; init; }
    /// <summary>
    /// Set independently of PointOfSale, and quoted only under the warehouse scope.
    /// </summary>
    public string? Warehouse { get; init; }
}
