namespace PrileNix.Contracts.Documents;

//
// ------------------------------
// One optional variant of a document type: a refund's certificate, owner
// receipt, and so on. Default is what the type ships with; changing Value
// from it forks the template.
// ------------------------------
//
public sealed record DocumentTypeOptionDto(
    string Key,
    string LabelKey,
    bool Value,
    bool Default)
{
    //
    // ------------------------------
    // True for a required variant: its checkbox is locked on.
    // ------------------------------
    //
    public bool Fixed { get; init; }
}
