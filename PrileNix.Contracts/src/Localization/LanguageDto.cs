/*
 * Pairs a language code with its display name for transfer.
 */
namespace PrileNix.Contracts.Localization;

public sealed record LanguageDto(string Code, string Name);
