/*
 * Describes a flag by key, label key and applicable document types.
 */
namespace PrileNix.Sales.Contracts;

public sealed record SalesDocumentFlagDto(
    string Key,     
    string LabelKey,
    IReadOnlyList<SalesDocumentType> Types)
{
    public bool MayGive { get; init; }
}
