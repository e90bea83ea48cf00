/*
 * Carries optional text, category and language values with Skip and Take paging counts.
 */
namespace PrileNix.Catalog.Contracts;

public sealed record ExternalProductQuery(string? Text, Guid? CategoryId, int Skip, int Take, string? Language);
