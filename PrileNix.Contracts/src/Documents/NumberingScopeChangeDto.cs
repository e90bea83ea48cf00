namespace PrileNix.Contracts.Documents;

//
// ------------------------------
// One document type's draft scope change. An Error marks a name clash on its
// destination sequence; the rest of the batch goes through and this type is
// unchanged.
// ------------------------------
//
public sealed record NumberingScopeChangeDto(
    string Key,
    string TitleKey,
    string Before,
    string After,
    string? Error = null);
