/*
 * Pairs a value with its display text, as EnumOptions builds for enums.
 */
namespace PrileNix.Contracts.Client;

public sealed record SelectOption<T>(T Value, string Text);
