namespace PrileNix.Contracts.Server;

/// <summary>The registered company as documents print it.</summary>
public interface ICompanyProfile
{
    Task<CompanyInfo> GetAsync(CancellationToken cancellationToken);
}

/// <summary>Writes the company data of the setup wizard.</summary>
public interface ICompanySetup
{
    Task ApplyAsync(CompanySetupData data, CancellationToken cancellationToken);
}

/// <summary>A postal address; every part may be missing.</summary>
public sealed record CompanyAddress(string? Street, string? PostalCode, string? City, string? Country)
{
    public static readonly CompanyAddress Empty = new(null, null, null, null);

    /// <summary>Street, "postal code city" and country, blank parts left out.</summary>
    public IReadOnlyList<string> Lines()
    {
        var place = string.Join(" ", new[] { PostalCode, City }.Where(x => !string.IsNullOrWhiteSpace(x)));
        return new[] { Street, place, Country }
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x!).ToList();
    }
}

/// <summary>A bank account of the company, as printed on documents.</summary>
public sealed record CompanyBankAccount(
    string Name,
    string Number,
    string? BankName,
    string? Swift,
    string Currency,
    bool IsDefault);
