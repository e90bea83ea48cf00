/*
 * Immutable customer data: identity, tax ID, activity and credit limit come through the
 * constructor, while address, payment and pricing details are optional init-only properties.
 */
namespace PrileNix.Sales.Contracts;

public sealed record CustomerSnapshot(
    Guid Id,
    string Name,
    string? TaxId,
    bool IsActive,
    decimal? CreditLimit)
{
    public string? Street { get; init; }
    public string? PostalCode { get; init; }
    public string? City { get; init; }
    /// <summary>
    /// Left unset, this is zero, not null.
    /// </summary>
    public int PaymentTermDays { get; init; }
    public string? PaymentMethod { get; init; }
    public CustomerRoles Roles { get; init; }
    public string? Currency { get; init; }
    public Guid? GroupId { get; init; }
    public decimal DiscountPercent { get; init; }
}
