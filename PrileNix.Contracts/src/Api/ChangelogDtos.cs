namespace PrileNix.Contracts.Api;

/// <summary>Jeden wpis changeloga — wersja, data i zmiany jako HTML.</summary>
public sealed record ChangelogVersionDto(string Version, DateOnly? Released, string Html);

/// <summary>
/// Uwagi release'owe: aktualna wersja i lista wpisów (najnowszy pierwszy).
/// </summary>
public sealed record ChangelogDto(string Current, IReadOnlyList<ChangelogVersionDto> Versions);
