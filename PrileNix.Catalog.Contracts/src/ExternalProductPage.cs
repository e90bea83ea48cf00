/*
 * Pairs a read-only list of products with a separately supplied integer Total.
 */
namespace PrileNix.Catalog.Contracts;
public sealed record ExternalProductPage(IReadOnlyList<ExternalProduct> Items, int Total);
