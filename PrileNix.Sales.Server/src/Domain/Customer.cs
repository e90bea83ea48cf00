/*
 * Customer aggregate that holds a customer's identity, address, registry and VAT data, payment
 * terms and group inheritance, plus owned lists of bank accounts, delivery addresses, contacts and
 * recipient links. Every change goes through methods that trim text to null when blank, check
 * ranges and cap list sizes at 20 accounts, 50 addresses, 100 contacts and 200 recipients. The
 * account and address lists track a default entry: the first one added becomes default, and
 * removing the default passes the flag to the first remaining entry. ApplyRegistry and SetPayer
 * combine several of these methods, and SetPayer also edits the payer's own recipient list.
 */
using PrileNix.Domain;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Server.Domain;

public sealed class Customer : AggregateRoot
{
    public string Name { get; private set; } = "";
    public string? TaxId { get; private set; }
    public string? Email { get; private set; }
    public string? Street { get; private set; }
    public string? PostalCode { get; private set; }
    public string? City { get; private set; }
    public bool IsActive { get; private set; }
    public CustomerType Type { get; private set; }
    /// <summary>
    /// New customers start with the Recipient role, so they pass the IsRecipient check in SetPayer
    /// until Classify changes their roles.
    /// </summary>
    public CustomerRoles Roles { get; private set; } = CustomerRoles.Recipient;
    public decimal? CreditLimit { get; private set; }
    /// <summary>
    /// These defaults hold for customers built with the public constructor; FromOnline overrides
    /// them with 0 days and "Cash".
    /// </summary>
    public int PaymentTermDays { get; private set; } = 14;
    public string PaymentMethod { get; private set; } = "Transfer";
    public decimal DiscountPercent { get; private set; }
    public string CustomFields { get; private set; } = "{}";
    public bool RequiresVerification { get; private set; }
    public Guid? PayerId { get; private set; }

    /// <summary>
    /// Parameterless constructor that leaves Name empty and IsActive false; only the public
    /// constructor checks the name.
    /// </summary>
    private Customer()
    {
    }

    public Customer(string name)
    {
        Name = Guard.NotEmpty(name, nameof(Name));
        IsActive = true;
    }

    /// <summary>
    /// Each child list is exposed read-only, so adding or removing entries must go through the
    /// methods below, which enforce the limits and default flags.
    /// </summary>
    private readonly List<DeliveryAddress> _deliveryAddresses = [];
    public IReadOnlyList<DeliveryAddress> DeliveryAddresses => _deliveryAddresses;

    public string? Regon { get; private set; }
    public string? Krs { get; private set; }
    public CustomerVatStatus VatStatus { get; private set; }
    public DateTimeOffset? VatCheckedAt { get; private set; }
    public string? VatCheckRequestId { get; private set; }

    private readonly List<CustomerBankAccount> _bankAccounts = [];
    public IReadOnlyList<CustomerBankAccount> BankAccounts => _bankAccounts;

    public void SetRegon(string? regon) => Regon = Normalize(regon);

    /// <summary>
    /// Overwrites all five registry fields together; a null or blank text input clears the stored
    /// value rather than keeping the old one.
    /// </summary>
    public void SetRegistry(string? regon, string? krs, CustomerVatStatus status,
        DateTimeOffset? checkedAt, string? requestId)
    {
        Regon = Normalize(regon);
        Krs = Normalize(krs);
        VatStatus = status;
        VatCheckedAt = checkedAt;
        VatCheckRequestId = Normalize(requestId);
    }

    /// <summary>
    /// Returns only the newly created accounts and contacts. Accounts that are merely marked as
    /// checked are not included.
    /// </summary>
    public IReadOnlyList<Entity> ApplyRegistry(ApplyRegistryDataRequest request)
    {
        var changed = new List<Entity>();
        SetRegistry(request.Regon, request.Krs, request.VatStatus, request.CheckedAt, request.RequestId);
        // The filter runs lazily against the live list, so a number repeated in the request is
        // skipped once its first copy has been added. An invalid number throws from
        // NormalizeNumber.
        foreach (var number in request.AddAccounts
            .Where(n => _bankAccounts.All(a => a.Number != CustomerBankAccount.NormalizeNumber(n))))
            changed.Add(AddBankAccount(number, null, fromRegistry: true));
        // This runs after the additions, so accounts just added from the registry can be marked
        // too. Numbers the customer does not hold are ignored.
        foreach (var number in request.RegisteredAccounts)
            MarkBankAccountChecked(number, true, request.CheckedAt, request.RequestId);
        // Entries with blank names are skipped. Incoming contacts are not compared with existing
        // ones.
        foreach (var person in request.AddContacts.Where(p => !string.IsNullOrWhiteSpace(p.Name)))
            changed.Add(AddContact(new ContactData(person.Name, person.Position, null, null, null)));
        return changed;
    }

    public CustomerBankAccount AddBankAccount(string number, string? description,
        bool isDefault = false, bool fromRegistry = false)
    {
        // The number is normalized before the duplicate check, so the same digits written with
        // spaces or dashes count as the same account.
        var normalized = CustomerBankAccount.NormalizeNumber(number);
        if (_bankAccounts.Any(a => a.Number == normalized))
            throw new DomainException("bank_account_exists", normalized);
        if (_bankAccounts.Count >= 20)
            throw new DomainException("customer_too_many_bank_accounts", 20);
        var account = new CustomerBankAccount(Id, normalized, description, fromRegistry);
        _bankAccounts.Add(account);
        // The first account becomes default even when isDefault is false. DefaultBankAccount
        // clears the flag on every other account.
        if (isDefault || _bankAccounts.Count == 1) DefaultBankAccount(account.Id);
        return account;
    }

    public void UpdateBankAccount(Guid accountId, string number, string? description, bool isDefault)
    {
        var account = BankAccount(accountId);
        var normalized = CustomerBankAccount.NormalizeNumber(number);
        // The account's own id is excluded from the check, so saving an unchanged number passes.
        if (_bankAccounts.Any(a => a.Id != accountId && a.Number == normalized))
            throw new DomainException("bank_account_exists", normalized);
        account.Update(normalized, description);
        // Passing false leaves the current default flags as they are, so an account cannot lose
        // its default status through this method.
        if (isDefault) DefaultBankAccount(accountId);
    }

    public void RemoveBankAccount(Guid accountId)
    {
        var account = BankAccount(accountId);
        _bankAccounts.Remove(account);
        // Removing the default account promotes whichever account now sits first. Removing the
        // last account leaves no default.
        if (account.IsDefault && _bankAccounts.Count > 0) _bankAccounts[0].SetDefault(true);
    }

    /// <summary>
    /// Does nothing when the normalized number matches no account, but a malformed number still
    /// throws.
    /// </summary>
    public void MarkBankAccountChecked(string number, bool onWhiteList, DateTimeOffset? checkedAt, string? requestId)
    {
        var normalized = CustomerBankAccount.NormalizeNumber(number);
        var account = _bankAccounts.FirstOrDefault(a => a.Number == normalized);
        account?.MarkChecked(onWhiteList, checkedAt, requestId);
    }

    private void DefaultBankAccount(Guid accountId)
    {
        foreach (var account in _bankAccounts) account.SetDefault(account.Id == accountId);
    }

    /// <summary>
    /// Looks up an account by id; SingleOrDefault also throws if two entries share the id.
    /// </summary>
    private CustomerBankAccount BankAccount(Guid id) =>
        _bankAccounts.SingleOrDefault(a => a.Id == id)
        ?? throw new NotFoundException(nameof(CustomerBankAccount), id);

    public IReadOnlyList<CustomerContact> Contacts => _contacts;
    public IReadOnlyList<CustomerRecipient> Recipients => _recipients;

    public bool IsRecipient => Roles.HasFlag(CustomerRoles.Recipient);

    private readonly List<CustomerContact> _contacts = [];
    private readonly List<CustomerRecipient> _recipients = [];

    /// <summary>EF only — mapped to jsonb column.</summary>
    public void SetCustomFields(string json) => CustomFields = json;

    /// <summary>
    /// Online sign-ups get cash terms with no payment period and are flagged for verification. They
    /// also get one contact built from the normalized name, email and phone.
    /// </summary>
    public static Customer FromOnline(string name, string? email, string? phone)
    {
        var customer = new Customer(name) { Email = Normalize(email), RequiresVerification = true };
        customer.SetTerms(null, 0, "Cash", 0);
        customer.AddContact(new ContactData(customer.Name, null, customer.Email, Normalize(phone), null));
        return customer;
    }

    public void MarkVerified() => RequiresVerification = false;

    public void Update(string name, string? taxId, string? email, string? street,
        string? postalCode, string? city, bool isActive)
    {
        // The name is checked first, so if Guard.NotEmpty throws, no other field has changed.
        Name = Guard.NotEmpty(name, nameof(Name));
        TaxId = Normalize(taxId);
        Email = Normalize(email);
        Street = Normalize(street);
        PostalCode = Normalize(postalCode);
        City = Normalize(city);
        IsActive = isActive;
    }

    public void Classify(CustomerType type, CustomerRoles roles)
    {
        if (!Enum.IsDefined(type)) throw new DomainException("customer_invalid_type");
        // Masking drops bits outside All; a value carrying only undefined bits becomes None and is
        // rejected.
        roles &= CustomerRoles.All;
        Type = type;
        if (roles == CustomerRoles.None) throw new DomainException("customer_role_required");
        Roles = roles;
    }

    public void SetTerms(decimal? creditLimit, int paymentTermDays, string paymentMethod, decimal discountPercent)
    {
        // A null creditLimit passes, because the lifted comparison null < 0 is false. Ranges are
        // checked before rounding, so a discount of 100.004 is rejected.
        if (creditLimit < 0
            || paymentTermDays is < 0 or > 365
            || discountPercent is < 0 or > 100
            || string.IsNullOrWhiteSpace(paymentMethod))
            throw new DomainException("customer_invalid_terms");
        // decimal.Round defaults to banker's rounding: 12.345 becomes 12.34 and 12.355 becomes
        // 12.36.
        CreditLimit = creditLimit is null ? null : decimal.Round(creditLimit.Value, 2);
        PaymentTermDays = paymentTermDays;
        PaymentMethod = paymentMethod;
        DiscountPercent = decimal.Round(discountPercent, 2);
    }

    /// <summary>Upper-cased currency code or null.</summary>
    public string? Currency { get; private set; }

    public void SetCurrency(string? currency) =>
        Currency = string.IsNullOrWhiteSpace(currency) ? null : currency.Trim().ToUpperInvariant();

    /// <summary>Separate address for documents.</summary>
    public string? DocumentsEmail { get; private set; }

    public void SetDocumentsEmail(string? email) => DocumentsEmail = Normalize(email);

    public Guid? GroupId { get; private set; }
    public bool InheritPaymentMethod { get; private set; }
    public bool InheritPaymentTermDays { get; private set; }
    public bool InheritDiscount { get; private set; }

    public void SetGroup(CustomerGroup? group, bool inheritPaymentMethod,
        bool inheritPaymentTermDays, bool inheritDiscount)
    {
        GroupId = group?.Id;
        // The flags are forced to false when no group is given. Clearing the group leaves
        // previously inherited values in place as the customer's own values.
        InheritPaymentMethod = group is not null && inheritPaymentMethod;
        InheritPaymentTermDays = group is not null && inheritPaymentTermDays;
        InheritDiscount = group is not null && inheritDiscount;
        ApplyGroup(group);
    }

    /// <summary>Pull inherited fields from the assigned group.</summary>
    public void ApplyGroup(CustomerGroup? group)
    {
        // Any group other than the assigned one is ignored, so it cannot overwrite these fields.
        if (group is null || group.Id != GroupId) return;
        if (InheritPaymentMethod) PaymentMethod = group.EffectivePaymentMethod;
        if (InheritPaymentTermDays) PaymentTermDays = group.EffectivePaymentTermDays;
        if (InheritDiscount) DiscountPercent = group.EffectiveDiscountPercent;
    }

    /// <summary>
    /// With PaymentTermDays 0, as set by FromOnline, the due date equals the issue date.
    /// </summary>
    public DateOnly DueDate(DateOnly issued) => issued.AddDays(PaymentTermDays);

    public string? AddressText()
    {
        // Blank parts are dropped: street S, no postal code and city C give "S\nC"; postal code P
        // and city C alone give "P C"; all blank gives null.
        var cityLine = string.Join(" ", new[] { PostalCode, City }
            .Where(x => !string.IsNullOrWhiteSpace(x)));
        var parts = new[] { Street, cityLine }
            .Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
        return parts.Count == 0 ? null : string.Join('\n', parts);
    }

    public DeliveryAddress AddDeliveryAddress(AddressData data)
    {
        if (_deliveryAddresses.Count >= 50)
            throw new DomainException("customer_too_many_addresses", 50);
        var address = new DeliveryAddress(Id, data);
        // MakeDefault runs before Add, so it clears only the existing addresses and then flags the
        // new one.
        if (data.IsDefault || _deliveryAddresses.Count == 0) MakeDefault(address);
        _deliveryAddresses.Add(address);
        return address;
    }

    public void UpdateDeliveryAddress(Guid addressId, AddressData data)
    {
        var address = Address(addressId);
        address.Update(data);
        // MakeDefault is called only when data.IsDefault is true.
        if (data.IsDefault) MakeDefault(address);
    }

    public void RemoveDeliveryAddress(Guid addressId)
    {
        var address = Address(addressId);
        _deliveryAddresses.Remove(address);
        if (address.IsDefault && _deliveryAddresses.Count > 0)
            _deliveryAddresses[0].SetDefault(true);
    }

    public CustomerContact AddContact(ContactData data)
    {
        if (_contacts.Count >= 100) throw new DomainException("customer_too_many_contacts", 100);
        var contact = new CustomerContact(Id, data);
        _contacts.Add(contact);
        return contact;
    }

    public void UpdateContact(Guid contactId, ContactData data) => Contact(contactId).Update(data);

    /// <summary>
    /// An unknown id throws NotFoundException from Contact before anything is removed.
    /// </summary>
    public void RemoveContact(Guid contactId) => _contacts.Remove(Contact(contactId));

    public void SetPayer(Customer? payer)
    {
        // Clearing the payer resets only this customer's PayerId; the former payer's recipient
        // list is not touched.
        if (payer is null)
        {
            PayerId = null;
            return;
        }
        if (payer.Id == Id) throw new DomainException("customer_own_payer");
        // A payer may not have a payer of its own, so payer links stay one level deep.
        if (payer.PayerId is not null) throw new DomainException("customer_payer_has_payer", payer.Name);
        if (!payer.IsRecipient) throw new DomainException("customer_not_recipient");
        PayerId = payer.Id;
        // Links the other side by rebuilding the payer's recipient list with this id appended,
        // which runs SetRecipients and its 200-entry cap.
        if (payer.Recipients.All(r => r.RecipientId != Id))
            payer.SetRecipients([.. payer.Recipients.Select(r => r.RecipientId), Id]);
    }

    public void SetRecipients(IReadOnlyCollection<Guid> recipientIds)
    {
        // Replaces the whole set. For example, current {A,B} with wanted {B,C,C} gives distinct
        // {B,C}: A is removed, the existing B entry is kept, and C is added.
        var wanted = recipientIds.Distinct().ToList();
        if (wanted.Contains(Id)) throw new DomainException("customer_own_recipient");
        // The cap counts distinct ids, so duplicates in the input do not count toward 200.
        if (wanted.Count > 200) throw new DomainException("customer_too_many_recipients", 200);
        _recipients.RemoveAll(r => !wanted.Contains(r.RecipientId));
        foreach (var recipientId in wanted.Where(id => _recipients.All(r => r.RecipientId != id)))
            _recipients.Add(new CustomerRecipient(Id, recipientId));
    }

    private void MakeDefault(DeliveryAddress address)
    {
        foreach (var other in _deliveryAddresses) other.SetDefault(false);
        address.SetDefault(true);
    }

    private DeliveryAddress Address(Guid id) =>
        _deliveryAddresses.SingleOrDefault(a => a.Id == id)
        ?? throw new NotFoundException(nameof(DeliveryAddress), id);

    private CustomerContact Contact(Guid id) =>
        _contacts.SingleOrDefault(c => c.Id == id)
        ?? throw new NotFoundException(nameof(CustomerContact), id);

    /// <summary>
    /// Trims the value and turns null, empty or whitespace-only input into null: "  x " becomes
    /// "x". CustomerBankAccount also uses it.
    /// </summary>
    internal static string? Normalize(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
