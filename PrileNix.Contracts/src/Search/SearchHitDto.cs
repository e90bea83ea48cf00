/*
 * Carries one search result as a title, a description and a URL.
 */
namespace PrileNix.Contracts.Search;

public sealed record SearchHitDto(string Title, string Description, string Url);
