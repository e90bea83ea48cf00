namespace PrileNix.Sales.Contracts;

/// <summary>A customer's bank account; OnWhiteList is null until checked against the VAT white list.</summary>
public sealed record CustomerBankAccountDto(
    Guid Id,
    string Number,
    string? Description,
    bool IsDefault,
    bool FromRegistry,
    bool? OnWhiteList,
    DateTimeOffset? CheckedAt,
    string? RequestId);

public sealed class SaveCustomerBankAccountRequest
{
    public string Number { get; set; } = "";
    public string? Description { get; set; }
    public bool IsDefault { get; set; }
}

public sealed class SaveCustomerContactRequest
{
    public string Name { get; set; } = "";
    public string? Position { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? Note { get; set; }
}

public sealed class SaveDeliveryAddressRequest
{
    public string Name { get; set; } = "";
    public string? Street { get; set; }
    public string? PostalCode { get; set; }
    public string? City { get; set; }
    public string? Country { get; set; }
    public string? Note { get; set; }
    public bool IsDefault { get; set; }
}

/// <summary>A person named in a register entry (e.g. a board member), added as a contact.</summary>
public sealed record RegistryContact(string Name, string? Position);

/// <summary>
/// Register data applied to a customer (REGON/KRS, VAT white-list status and accounts). Null
/// name and address fields keep the customer's current values.
/// </summary>
public sealed class ApplyRegistryDataRequest
{
    public string? Name { get; set; }
    public string? TaxId { get; set; }
    public string? Street { get; set; }
    public string? PostalCode { get; set; }
    public string? City { get; set; }
    public string? Regon { get; set; }
    public string? Krs { get; set; }
    public CustomerVatStatus VatStatus { get; set; }
    public DateTimeOffset? CheckedAt { get; set; }
    public string? RequestId { get; set; }
    /// <summary>Accounts from the register to add to the customer.</summary>
    public List<string> AddAccounts { get; set; } = [];
    /// <summary>Accounts the white list confirmed; those the customer holds are marked checked.</summary>
    public List<string> RegisteredAccounts { get; set; } = [];
    public List<RegistryContact> AddContacts { get; set; } = [];
}

/// <summary>A delivery address for an order; Owner is the recipient's id, null for the customer's own.</summary>
public sealed record DeliveryOptionDto(Guid AddressId, Guid? Owner, string Label, bool IsDefault);

/// <summary>The customer's active recipients, the delivery addresses of both, and the customer's terms.</summary>
public sealed record OrderDeliveryOptionsDto(
    IReadOnlyList<CustomerRefDto> Recipients,
    IReadOnlyList<DeliveryOptionDto> Addresses,
    decimal DiscountPercent,
    string PaymentMethod,
    int PaymentTermDays);

/// <summary>The full list of a customer's recipients; it replaces the current one.</summary>
public sealed class SetRecipientsRequest
{
    public List<Guid> RecipientIds { get; set; } = [];
}
