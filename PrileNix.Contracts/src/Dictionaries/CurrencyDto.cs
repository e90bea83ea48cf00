namespace PrileNix.Contracts.Dictionaries;

/// <summary>
/// Waluta ze słownika.
/// </summary>
/// <param name="Code">Kod ISO 4217 (np. „PLN", „EUR").</param>
/// <param name="Names">Nazwa per kultura.</param>
/// <param name="Symbol">Symbol do wyświetlenia (np. „zł", „€").</param>
/// <param name="DecimalPlaces">Liczba miejsc po przecinku.</param>
/// <param name="IsBase">Waluta bazowa rozliczeń (np. PLN).</param>
/// <param name="IsActive">Znacznik aktywności.</param>
/// <param name="Order">Kolejność wyświetlania.</param>
public sealed record CurrencyDto(
    string Code,
    IReadOnlyDictionary<string, string> Names,
    string Symbol,
    int DecimalPlaces,
    bool IsBase,
    bool IsActive,
    int Order);
