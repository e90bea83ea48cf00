namespace PrileNix.Contracts.Documents;

//
// ------------------------------
// A document type's symbol and format template, on its own, as the refund
// PDFs save them. Format keeps its placeholder braces as written.
// ------------------------------
//
public sealed class SaveDocumentTypeRequest
{
    /// <summary>
    /// Starts empty rather than null.
    /// </summary>
    public string Symbol { get; set; } = "";

    /// <summary>
    /// Used when the caller sends no format; it carries the symbol, year and counter placeholders.
    /// </summary>
    public string Format { get; set; } = "{SYMBOL}/{YYYY}/{N:6}";

    // PerYear and PerMonth reference {YYYY}/{YY} and {MM} in their symbol;
    // the service refuses a mismatch.
    public NumberingPeriod Period { get; set; }

    // Null leaves the scope alone. Narrowing it abandons the sequence it was
    // counting in.
    public NumberingScope? Scope { get; set; }
}
