namespace PrileNix.Contracts.Documents;

//
// ------------------------------
// Changes the branch a document type counts under. The new sequence continues
// past the highest number already issued on that branch for that type, so
// nothing can repeat.
// ------------------------------
//
public sealed class ApplyNumberingScopeRequest
{
    /// <summary>
    /// One kind per request, so each document type moves separately.
    /// </summary>
    public DocumentKind Kind { get; set; }

    public NumberingScope Scope { get; set; }
}
