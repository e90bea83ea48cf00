/*
 * Carries a numbering counter's state per scope and period, and the request shape for saving a new
 * next value.
 */
namespace PrileNix.Contracts.Documents;

public sealed record DocumentCounterDto(
    string Scope,
    string ScopeName,
    string Period,
    long Next,
    long Lowest,
    string LastIssued);

public sealed class SaveDocumentCounterRequest
{
    public string Scope { get; set; }
    public string Period { get; set; } = "";
    public long Next { get; set; }
    public bool AllowGap { get; set; }

    public const long Max = 999_999_999;
}
