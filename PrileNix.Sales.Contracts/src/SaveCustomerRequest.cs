/*
 * Holds editable customer form state with defaults for a new customer. From fills it from a
 * CustomerDto, unpacking the Roles flags into three booleans, which Roles recombines on every
 * read. Custom fields are copied into a new dictionary, so edits to the form leave the DTO's map
 * untouched. Registry is not set by From.
 */
using PrileNix.Contracts.Forms;

namespace PrileNix.Sales.Contracts;

/// <summary>
/// Formularz tworzenia / edycji klienta firmowego. Sekcje: Klient, Tryb płatności,
/// Domyślne warunki handlowe, Pola dodatkowe — zgodnie z <see cref="IHasCustomFields"/>.
/// </summary>
public sealed class SaveCustomerRequest : IHasCustomFields
{
    /// <summary>Dane rejestrowe; <see langword="null"/> = wpis ręczny.</summary>
    public ApplyRegistryDataRequest? Registry { get; set; }

    public string Name { get; set; } = "";
    public string? TaxId { get; set; }
    public string? Email { get; set; }
    public string? DocumentsEmail { get; set; }
    public string? Street { get; set; }
    public string? PostalCode { get; set; }
    public string? City { get; set; }
    public bool IsActive { get; set; } = true;

    public CustomerType Type { get; set; }

    public bool IsSupplier { get; set; }
    /// <summary>
    /// Defaults to true, so a new form starts with Roles equal to Recipient, the same default
    /// CustomerDto uses.
    /// </summary>
    public bool IsRecipient { get; set; } = true;
    public bool IsOtherRole { get; set; }

    /// <summary>
    /// Has no setter, so roles change only through the three booleans. Example: IsSupplier and
    /// IsRecipient true with IsOtherRole false gives Supplier | Recipient. All three false gives
    /// None.
    /// </summary>
    public CustomerRoles Roles =>
        (IsSupplier ? CustomerRoles.Supplier : CustomerRoles.None) |
        (IsRecipient ? CustomerRoles.Recipient : CustomerRoles.None) |
        (IsOtherRole ? CustomerRoles.Other : CustomerRoles.None);

    public decimal? CreditLimit { get; set; }
    /// <summary>
    /// The 14-day term and "Transfer" method match CustomerDto's defaults.
    /// </summary>
    public int PaymentTermDays { get; set; } = 14;
    public string PaymentMethod { get; set; } = "Transfer";
    /// <summary>
    /// The inherit flags start true only for new forms. From overwrites all three with the DTO's
    /// values.
    /// </summary>
    public bool InheritPaymentMethod { get; set; } = true;
    public bool InheritPaymentTermDays { get; set; } = true;

    public decimal DiscountPercent { get; set; }
    public string? Currency { get; set; }
    public bool InheritDiscount { get; set; } = true;
    public Guid? GroupId { get; set; }

    /// <summary>
    /// Never null on a new form. From replaces it with a copy, or with an empty dictionary when the
    /// DTO has none.
    /// </summary>
    public Dictionary<string, string> CustomFields { get; set; } = [];

    /// <summary>
    /// Mapuje projekcję klienta do formularza (adapter na granicy UI).
    /// </summary>
    public static SaveCustomerRequest From(CustomerDto customer) => new()
    {
        Name = customer.Name,
        TaxId = customer.TaxId,
        Email = customer.Email,
        DocumentsEmail = customer.DocumentsEmail,
        Street = customer.Street,
        PostalCode = customer.PostalCode,
        City = customer.City,
        IsActive = customer.IsActive,
        Type = customer.Type,
        IsSupplier = customer.Roles.HasFlag(CustomerRoles.Supplier),
        IsRecipient = customer.Roles.HasFlag(CustomerRoles.Recipient),
        IsOtherRole = customer.Roles.HasFlag(CustomerRoles.Other),
        CreditLimit = customer.CreditLimit,
        PaymentTermDays = customer.PaymentTermDays,
        PaymentMethod = customer.PaymentMethod,
        DiscountPercent = customer.DiscountPercent,
        Currency = customer.Currency,
        GroupId = customer.GroupId,
        InheritPaymentMethod = customer.InheritPaymentMethod,
        InheritPaymentTermDays = customer.InheritPaymentTermDays,
        InheritDiscount = customer.InheritDiscount,
        CustomFields = customer.CustomFields?.ToDictionary(p => p.Key, p => p.Value) ?? [],
    };
}
