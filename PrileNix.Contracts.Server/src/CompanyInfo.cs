namespace PrileNix.Contracts.Server;

/// <summary>
/// Registered company: identity, contact data, logo and bank accounts. The account marked as default,
/// or else the first one, is used where a document does not name the currency it needs.
/// </summary>
public sealed record CompanyInfo(
    string Name,
    CompanyAddress Address,
    string TaxId,
    string? Email = null,
    string? Phone = null,
    byte[]? Logo = null)
{
    public IReadOnlyList<string> AddressLines => Address.Lines();

    public IReadOnlyList<CompanyBankAccount> BankAccounts { get; init; } = Array.Empty<CompanyBankAccount>();

    public string? DocumentFooter { get; init; }

    /// <summary>
    /// With several accounts marked default, the first of them wins. With no accounts at all this
    /// is null, so BankAccountIn also returns null for every currency.
    /// </summary>
    public CompanyBankAccount? DefaultBankAccount => BankAccounts.FirstOrDefault(a => a.IsDefault) ?? BankAccounts.FirstOrDefault();

    /// <summary>The account a document in the given currency is paid to, with the default account as the fallback.</summary>
    public CompanyBankAccount? BankAccountIn(string? currency)
        => currency is not null
            ? BankAccounts.Where(a => a.Currency == currency).OrderByDescending(a => a.IsDefault).FirstOrDefault()
              ?? DefaultBankAccount
            : DefaultBankAccount;
}
