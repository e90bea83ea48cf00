/*
 * Immutable set of three optional image sizes plus optional alternative text.
 */
namespace PrileNix.Catalog.Contracts;
public sealed record ExternalProductImage(string? Large, string? Medium, string? Small, string? AltText);
