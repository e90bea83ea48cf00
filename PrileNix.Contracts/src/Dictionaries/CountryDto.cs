namespace PrileNix.Contracts.Dictionaries;

/// <summary>
/// Kraj ze słownika.
/// </summary>
/// <param name="Code">Kod dwuliterowy ISO 3166‑1 alpha‑2 (np. „PL").</param>
/// <param name="Names">Nazwa per kultura.</param>
/// <param name="Alpha3">Kod trzyliterowy.</param>
/// <param name="IsActive">Znacznik aktywności.</param>
/// <param name="Order">Kolejność wyświetlania.</param>
public sealed record CountryDto(
    string Code,
    IReadOnlyDictionary<string, string> Names,
    string Alpha3,
    bool IsActive,
    int Order);
