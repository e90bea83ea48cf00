namespace PrileNix.Contracts.Server;

/// <summary>What the company screen submits when the firm is registered or changed.</summary>
public sealed record CompanySetupData(
    string Name,
    string TaxId,
    CompanyAddress Address,
    IReadOnlyList<CompanyBankAccount> BankAccounts);
