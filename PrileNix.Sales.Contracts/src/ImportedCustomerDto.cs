/*
 * Immutable records carry customer data: a customer with its addresses, contacts and custom
 * fields, and a customer group whose payment and discount values are all optional.
 */
namespace PrileNix.Sales.Contracts;

public sealed record ImportedCustomerGroup(
    string? Code,
    string Name,
    string? PaymentMethod,
    int? PaymentTermDays,
    decimal? DiscountPercent);

/// <summary>
/// Payment term days and discount percent are required here, unlike on a group, while the group id
/// may be null.
/// </summary>
public sealed record ImportedCustomer(
    string Name,
    string? TaxId,
    string? Email,
    string? Street,
    string? PostalCode,
    string? City,
    bool IsActive,
    CustomerRoles Roles,
    int PaymentTermDays,
    string? PaymentMethod,
    decimal DiscountPercent,
    decimal? CreditLimit,
    Guid? GroupId)
{
    /// <summary>
    /// These lists and the dictionary default to empty instances, so a customer created without
    /// them has none.
    /// </summary>
    public IReadOnlyList<ImportedAddress> Addresses { get; init; } = Array.Empty<ImportedAddress>();
    public IReadOnlyList<ImportedContact> Contacts { get; init; } = Array.Empty<ImportedContact>();
    public string? Regon { get; init; }
    public IReadOnlyDictionary<string, string> CustomFields { get; init; } = new Dictionary<string, string>();
}

public sealed record ImportedAddress(
    string Name,
    string? Street,
    string? PostalCode,
    string? City,
    string? Country,
    string? Note,
    bool IsDefault);
