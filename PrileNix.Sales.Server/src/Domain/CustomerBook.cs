/*
 * Holds customer-side records: delivery addresses, contact persons, recipient links and customer
 * groups with shared trade terms. Address and contact entities take their whole state from one
 * data record through Update, which both their constructors and later edits call. Groups validate
 * payment terms and discount before assigning anything, and expose effective values that fall back
 * to fixed defaults when a term is left empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PrileNix.Contracts.Server;
using PrileNix.Domain;

namespace PrileNix.Sales.Server.Domain;

/// <summary>Dane osoby kontaktowej klienta.</summary>
public sealed record ContactData(
    string Name,
    string? Position,
    string? Email,
    string? Phone,
    string? Note);

/// <summary>Adres dostawy klienta.</summary>
public sealed class DeliveryAddress : Entity
{
    public string Name { get; private set; } = "";

    private DeliveryAddress() { }

    /// <summary>
    /// The constructor reuses Update, so a new address goes through the same name check and field
    /// normalization as an edit. IsDefault starts false and changes only through SetDefault.
    /// </summary>
    internal DeliveryAddress(Guid customerId, AddressData data)
    {
        CustomerId = customerId;
        Update(data);
    }

    public Guid CustomerId { get; private set; }
    public string? Street { get; private set; }
    public string? PostalCode { get; private set; }
    public string? City { get; private set; }
    public string? Country { get; private set; }
    public string? Note { get; private set; }
    public bool IsDefault { get; private set; }

    /// <summary>
    /// Builds printable lines, with postal code and city sharing one line and empty parts dropped.
    /// Example: Name "N", Street null, PostalCode "P", City "C", Country null gives ["N", "P C"].
    /// With neither postal code nor city, that middle line disappears.
    /// </summary>
    public IReadOnlyList<string> Lines()
    {
        var place = string.Join(" ", new[] { PostalCode, City }.Where(x => !string.IsNullOrEmpty(x)));
        return new[] { Name, Street, place, Country }
            .Where(x => !string.IsNullOrEmpty(x))
            .Select(x => x!).ToList();
    }

    /// <summary>
    /// Rewrites every field from the record, so a null in the data clears the stored value.
    /// IsDefault is not touched here.
    /// </summary>
    internal void Update(AddressData data)
    {
        Name = Guard.NotEmpty(data.Name, "Name");
        Street = Customer.Normalize(data.Street);
        PostalCode = Customer.Normalize(data.PostalCode);
        City = Customer.Normalize(data.City);
        Country = Customer.Normalize(data.Country);
        Note = Customer.Normalize(data.Note);
    }

    internal void SetDefault(bool isDefault) => IsDefault = isDefault;
}

/// <summary>Osoba kontaktowa klienta.</summary>
public sealed class CustomerContact : Entity
{
    public string Name { get; private set; } = "";

    private CustomerContact() { }

    internal CustomerContact(Guid customerId, ContactData data)
    {
        CustomerId = customerId;
        Update(data);
    }

    public Guid CustomerId { get; private set; }
    public string? Position { get; private set; }
    public string? Email { get; private set; }
    public string? Phone { get; private set; }
    public string? Note { get; private set; }

    internal void Update(ContactData data)
    {
        Name = Guard.NotEmpty(data.Name, "Name");
        Position = Customer.Normalize(data.Position);
        Email = Customer.Normalize(data.Email);
        Phone = Customer.Normalize(data.Phone);
        Note = Customer.Normalize(data.Note);
    }
}

/// <summary>Odbiorca przypisany do klienta.</summary>
public sealed class CustomerRecipient
{
    private CustomerRecipient() { }

    internal CustomerRecipient(Guid customerId, Guid recipientId)
    {
        CustomerId = customerId;
        RecipientId = recipientId;
    }

    public Guid CustomerId { get; private set; }
    public Guid RecipientId { get; private set; }
}

/// <summary>
/// Grupa klientów — warunki handlowe wspólne dla członków:
/// sposób płatności, termin płatności i rabat procentowy.
/// </summary>
public sealed class CustomerGroup : AggregateRoot
{
    public string Code { get; private set; } = "";
    public string Name { get; private set; } = "";

    private CustomerGroup() { }

    public CustomerGroup(string code, string name)
    {
        // The code goes through CodeOf. The new group starts active with no terms of its own, so
        // the Effective properties return their defaults.
        Code = CodeOf(code);
        Update(name, true, null, null, null);
    }

    public bool IsActive { get; private set; }
    public string? PaymentMethod { get; private set; }
    public int? PaymentTermDays { get; private set; }
    public decimal? DiscountPercent { get; private set; }

    public void Update(
        string name, bool isActive, string? paymentMethod, int? paymentTermDays, decimal? discountPercent)
    {
        // Term days must lie in 0 to 365 and the discount in 0 to 100; a null passes either test.
        // The check runs before any assignment, so a rejected call leaves the group unchanged.
        if (paymentTermDays is < 0 or > 365 ||
            discountPercent is < 0m or > 100m)
        {
            throw new DomainException("customer_invalid_terms");
        }
        Name = Guard.NotEmpty(name, "Name").Trim();
        IsActive = isActive;
        PaymentMethod = string.IsNullOrWhiteSpace(paymentMethod) ? null : paymentMethod.Trim();
        PaymentTermDays = paymentTermDays;
        // Rounds to two decimals with Math.Round's default banker's rounding, so 12.345 becomes
        // 12.34.
        DiscountPercent = discountPercent is null ? null : Math.Round(discountPercent.Value, 2);
    }

    // Wartości obowiązujące, gdy grupa ich nie określa.
    public string EffectivePaymentMethod => PaymentMethod ?? "Transfer";
    /// <summary>
    /// A group without its own term gives 14 days. Likewise, no discount means 0 and no payment
    /// method means "Transfer".
    /// </summary>
    public int EffectivePaymentTermDays => PaymentTermDays ?? 14;
    public decimal EffectiveDiscountPercent => DiscountPercent ?? 0m;

    /// <summary>
    /// Trims and upper-cases, so " vip " and "VIP" give the same code. It is static, so input can
    /// be normalized the same way before comparing.
    /// </summary>
    public static string CodeOf(string code) => Guard.NotEmpty(code, "Code").Trim().ToUpperInvariant();
}
