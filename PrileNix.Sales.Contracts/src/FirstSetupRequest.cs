namespace PrileNix.Sales.Contracts;

/// <summary>The first-setup wizard payload. Every field except the legal name and tax id has a
/// default or is optional.</summary>
public sealed class FirstSetupRequest
{
    public string Name { get; set; } = "";
    public string TaxId { get; set; } = "";
    public string Country { get; set; } = "Polska";
    public string? Street { get; set; }
    public string? PostalCode { get; set; }
    public string? City { get; set; }
    /// <summary>
    /// Starts empty, so a payload that omits accounts still reads as zero accounts.
    /// </summary>
    public List<FirstSetupBankAccount> BankAccounts { get; set; } = [];

    /// <summary>Also create the shop point of sale and its warehouse.</summary>
    public bool CreatePointOfSale { get; set; } = true;

    /// <summary>
    /// These four name the point of sale and warehouse created when CreatePointOfSale is set; the
    /// defaults apply if left unchanged.
    /// </summary>
    public string PointOfSaleCode { get; set; } = "SKLEP";
    public string PointOfSaleName { get; set; } = "Sklep";
    public string WarehouseCode { get; set; } = "MAG";
    public string WarehouseName { get; set; } = "Magazyn główny";
}

/// <summary>A bank account to file.</summary>
public sealed class FirstSetupBankAccount
{
    public string Number { get; set; } = "";
    public string Name { get; set; } = "";
    public string Currency { get; set; } = "PLN";
    public string? BankName { get; set; }
    public bool IsDefault { get; set; }
    public bool FromRegistry { get; set; }
}
