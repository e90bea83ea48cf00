namespace PrileNix.Contracts.Dictionaries;

/// <summary>
/// Sposób płatności ze słownika.
/// </summary>
public sealed record PaymentMethodDto(
    string Code,
    IReadOnlyDictionary<string, string> Names,
    PaymentKind Kind,
    bool IsActive,
    int Order);
