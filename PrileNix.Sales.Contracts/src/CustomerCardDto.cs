namespace PrileNix.Sales.Contracts;

/// Pelna kartoteka odbiorcy (plaska): dane + rejestrowe (Regon/Krs/VatStatus).
/// Wszystkie pola rejestrowe opcjonalne — brak danych rejestrowych daje null.
/// Platnik jest stroną (Payer/PayerOf).
/// BankAccounts: rachunki odbiorcy; pusta lista = brak znanych rachunkow.
public sealed record CustomerCardDto(
    IReadOnlyList<CustomerRefDto> Recipients,
    IReadOnlyList<DeliveryAddressDto> DeliveryAddresses,
    IReadOnlyList<CustomerContactDto> Contacts,
    decimal OpenOrdersGross)
{
    /// <summary>
    /// The init default is an empty list, so omitting it never yields null.
    /// </summary>
    public IReadOnlyList<CustomerBankAccountDto> BankAccounts { get; init; } = [];
    public CustomerRegistryInfo? Registry { get; init; }
    public CustomerRefDto? Payer { get; init; }
    /// <summary>
    /// Customers this one pays for; empty, not null, when unset.
    /// </summary>
    public IReadOnlyList<CustomerRefDto> PayerOf { get; init; } = [];
}
