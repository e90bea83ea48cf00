namespace PrileNix.Sales.Contracts;

/// <summary>The tenant's first-setup status: the company data and how many bank accounts and
/// points of sale it already has.</summary>
public sealed record FirstSetupStatusDto(string CompanyName, string TaxId, int BankAccounts, int PointsOfSale);
