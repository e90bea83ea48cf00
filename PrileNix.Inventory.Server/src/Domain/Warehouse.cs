using PrileNix.Contracts.Server;
using PrileNix.Domain;

namespace PrileNix.Inventory.Server.Domain;

public sealed class Warehouse : AggregateRoot
{
    private Warehouse()
    {
    }

    public Warehouse(string code, string name)
    {
        // The code is upper-cased with the invariant culture, so the result does not depend on the
        // server culture.
        Code = Guard.NotEmpty(code, nameof(Code)).ToUpperInvariant();
        // A new warehouse always starts active.
        Update(name, isActive: true);
    }

    public string Code { get; private set; } = "";
    public string Name { get; private set; } = "";
    public bool IsActive { get; private set; }

    /// <summary>
    /// The warehouse has its own address when this is false (WinEKA Manager: "Firemní adresa" /
    /// "Individuální adresa"). Defaults to the company address.
    /// </summary>
    public bool UseCompanyAddress { get; private set; } = true;

    /// <summary>Used only while <see cref="UseCompanyAddress"/> is false.</summary>
    public string? Street { get; private set; }
    public string? PostalCode { get; private set; }
    public string? City { get; private set; }
    public string? Country { get; private set; }

    /// <summary>The code may change, but it has to stay in upper case.</summary>
    public void ChangeCode(string code) => Code = Guard.NotEmpty(code, nameof(Code)).Trim().ToUpperInvariant();

    public void Update(string name, bool isActive)
    {
        Name = Guard.NotEmpty(name, nameof(Name));
        IsActive = isActive;
    }

    public void SetAddress(bool useCompanyAddress, string? street, string? postalCode, string? city, string? country)
    {
        // The address fields are stored whatever the flag says, and blank values become null.
        UseCompanyAddress = useCompanyAddress;
        Street = Clean(street);
        PostalCode = Clean(postalCode);
        City = Clean(city);
        Country = Clean(country);
    }

    /// <summary>The address printed on a warehouse document — company-wide or its own.</summary>
    public CompanyAddress EffectiveAddress(CompanyInfo company) =>
        UseCompanyAddress ? company.Address : new CompanyAddress(Street, PostalCode, City, Country);

    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
