namespace PrileNix.Contracts.Documents;

//
// ------------------------------
// The checked flag of each optional variant, keyed by option.
// ------------------------------
//
public sealed class SaveDocumentTypeOptionsRequest
{
    /// <summary>
    /// Starts empty rather than null when built without options.
    /// </summary>
    public Dictionary<string, bool> Options { get; set; } = new();
}
