using System.Text.Json.Serialization;

namespace PrileNix.Sales.Contracts;

/// <summary>
/// Kompletny DTO klienta — projekcja wymiany danych klienta.
/// Kopia graniczna: nie współdzielimy encji <c>Customer</c> z warstwą infrastruktury.
/// </summary>
public sealed record CustomerDto(
    Guid Id,
    string Name,
    string? TaxId,
    string? Email,
    string? Street,        // ulica i numer
    string? PostalCode,    // kod pocztowy
    string? City,          // miasto
    bool IsActive,
    IReadOnlyDictionary<string, string>? CustomFields = null)
{
    /// <summary>Rodzaj podmiotu.</summary>
    public CustomerType Type { get; init; }

    /// <summary>Role klienta.</summary>
    public CustomerRoles Roles { get; init; } = CustomerRoles.Recipient;

    /// <summary>Limit kredytu; <see langword="null"/> = bez limitu.</summary>
    public decimal? CreditLimit { get; init; }

    /// <summary>Termin płatności w dniach.</summary>
    public int PaymentTermDays { get; init; } = 14;

    /// <summary>Domyślna forma płatności.</summary>
    public string PaymentMethod { get; init; } = "Transfer";

    /// <summary>Stały rabat klienta [%].</summary>
    public decimal DiscountPercent { get; init; }

    /// <summary>Waluta rozliczeń.</summary>
    public string? Currency { get; init; }

    /// <summary>Adres do dystrybucji dokumentów.</summary>
    public string? DocumentsEmail { get; init; }

    /// <summary>Czy klient wymaga weryfikacji.</summary>
    public bool RequiresVerification { get; init; }

    /// <summary>Płatnik nadrzędny; <see langword="null"/> = klient samodzielny.</summary>
    public Guid? PayerId { get; init; }

    /// <summary>Identyfikator grupy klientów; <see langword="null"/> = klient indywidualny.</summary>
    public Guid? GroupId { get; init; }

    /// <summary>Nazwa grupy klientów; <see langword="null"/> = klient indywidualny.</summary>
    public string? GroupName { get; init; }

    /// <summary>Czy forma płatności jest dziedziczona.</summary>
    public bool InheritPaymentMethod { get; init; }

    /// <summary>Czy termin płatności jest dziedziczony.</summary>
    public bool InheritPaymentTermDays { get; init; }

    /// <summary>Czy rabat jest dziedziczony.</summary>
    public bool InheritDiscount { get; init; }

    /// <summary>Status podatnika VAT klienta.</summary>
    public CustomerVatStatus VatStatus { get; init; }

    /// <summary>Etykieta: nazwa + NIP (bez spacji i myślników) w nawiasie; bez NIP — sama nazwa.</summary>
    [JsonIgnore]
    public string Label => TaxId is { Length: > 0 } vat
        ? $"{Name} ({vat.Replace(" ", "").Replace("-", "")})"
        : Name;
}
