/*
 * Maps the HTTP endpoints for the sales customer register: a list, a single record, the customer
 * card with its sublists, and create and update of the record itself plus its bank accounts,
 * delivery addresses, contacts, recipients, payer and registry data. Read endpoints load with
 * AsNoTracking and project entities into DTOs. Write endpoints load a tracked customer through
 * FindAsync, change it only through Customer methods, and explicitly add any new child rows to the
 * SalesDbContext. No handler here calls SaveChangesAsync, so changes are only staged in the
 * context. Create and update share Apply, SetCurrencyAsync and ApplyRegistry, and the order of
 * those calls matters.
 */
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Application;
using PrileNix.Sales.Server.Domain;
using PrileNix.Sales.Server.Infrastructure;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;

namespace PrileNix.Sales.Server.Endpoints;

/// <summary>Endpoints kartoteki klientów sprzedaży.</summary>
internal static class CustomerEndpoints
{
    /// <summary>
    /// Upper bound on rows returned by the orders and documents lists on the card; only the newest
    /// 200 of each are returned.
    /// </summary>
    private const int CardListLimit = 200;
    public static void MapCustomerEndpoints(this RouteGroupBuilder group)
    {
        // Sorts by name in the database, then maps in memory with ToDto without custom fields, so
        // list items carry a null custom-field dictionary.
        group.MapGet("/", async (SalesDbContext db, CancellationToken ct) =>
            (await db.Customers.AsNoTracking().OrderBy(c => c.Name).ToListAsync(ct)).Select(c => ToDto(c)).ToList())
            .RequirePermission("sales.orders.view");
        // Custom fields are decoded from the stored value with Read and then passed through
        // ForViewer for the "sales.customer" entity, so the response holds only what that call
        // returns.
        group.MapGet("/{id:guid}", async (Guid id, SalesDbContext db, ICustomFieldService customFields, CancellationToken ct) =>
        {
            var c = await FindAsync(db.Customers.AsNoTracking(), id, ct);
            return ToDto(c,
                customFields.ForViewer("sales.customer", customFields.Read(c.CustomFields)));
        }).RequirePermission("sales.orders.view");

        // Creates a customer and returns its Id. The payment method is always passed to
        // EnsurePaymentMethodAsync here, unlike in update, where this happens only on a change.
        group.MapPost("/", async (SaveCustomerRequest request, SalesDbContext db,
            ICustomFieldService customFields, IReferenceData dictionaries, CustomerGroupService groups, CancellationToken ct) =>
        {
            await dictionaries.EnsurePaymentMethodAsync(request.PaymentMethod, ct);

            var customer = new Customer(request.Name);
            await SetCurrencyAsync(customer, request.Currency, dictionaries, ct);
            Apply(customer, request);
            // Null stands for "no previous terms": a new customer has no payment method, term or
            // discount that the group change could have derived.
            await groups.ApplyToCustomerAsync(customer, request, null, ct);
            customer.SetCustomFields(
                await customFields.NormalizeAsync("sales.customer", request.CustomFields, null, ct));
            // ApplyRegistry runs before db.Customers.Add, while the customer is still detached, so
            // its registry rows are not added separately and go in with the customer on Add.
            if (request.Registry is { } registry) ApplyRegistry(customer, registry, db);
            db.Customers.Add(customer);
            return Results.Ok(new CreatedResponse(customer.Id));
        }).WithValidation<SaveCustomerRequest>().RequirePermission("sales.customers.manage");

        // Updates an existing tracked customer in place. Steps run in a fixed order: currency,
        // snapshot of terms, Apply, group, custom fields.
        group.MapPut("/{id:guid}", async (Guid id, SaveCustomerRequest request, SalesDbContext db,
            ICustomFieldService customFields, IReferenceData dictionaries, CustomerGroupService groups, CancellationToken ct) =>
        {
            var customer = await FindAsync(db.Customers, id, ct);
            // An unchanged payment method is not passed to EnsurePaymentMethodAsync; only a
            // different value is.
            if (customer.PaymentMethod != request.PaymentMethod)
                await dictionaries.EnsurePaymentMethodAsync(request.PaymentMethod, ct);
            // If the new currency fails the lookup, the exception ends the request after
            // SetCurrency has already changed the tracked entity.
            await SetCurrencyAsync(customer, request.Currency, dictionaries, ct);
            // Wartości sprzed zmiany przełączników, od których zależy to, co
            // dorobiła zmiana grupy.
            var old = (customer.PaymentMethod, customer.PaymentTermDays, customer.DiscountPercent);
            Apply(customer, request);
            await groups.ApplyToCustomerAsync(customer, request, old, ct);
            customer.SetCustomFields(
                await customFields.NormalizeAsync("sales.customer", request.CustomFields, customer.CustomFields, ct));
            return Results.NoContent();
        }).WithValidation<SaveCustomerRequest>().RequirePermission("sales.customers.manage");

        // Karta klienta: adresy, osoby i rachunki prowadzone jako listy pod kartoteką.
        group.MapGet("/{id:guid}/card", async (Guid id, SalesDbContext db, SalesOrderService orders, CancellationToken ct) =>
        {
            // AsSplitQuery loads the four included collections with separate SQL queries, not one
            // join that would multiply their rows.
            var customer = await FindAsync(db.Customers.AsNoTracking().AsSplitQuery()
                .Include(c => c.Contacts).Include(c => c.DeliveryAddresses)
                .Include(c => c.Recipients).Include(c => c.BankAccounts), id, ct);
            var recipientIds = customer.Recipients.Select(r => r.RecipientId).ToList();
            // Recipients are fetched as short references, inactive ones included, because IsActive
            // is part of the DTO. This differs from delivery-options, which keeps only active
            // recipients.
            var recipients = await db.Customers.AsNoTracking()
                .Where(c => recipientIds.Contains(c.Id)).OrderBy(c => c.Name)
                .Select(c => new CustomerRefDto(c.Id, c.Name, c.City, c.IsActive)).ToListAsync(ct);
            // Null when the customer has no payer, and also when the stored PayerId matches no
            // row, because SingleOrDefaultAsync returns null.
            var payer = customer.PayerId is { } payerId
                ? await db.Customers.AsNoTracking().Where(c => c.Id == payerId)
                    .Select(c => new CustomerRefDto(c.Id, c.Name, c.City, c.IsActive)).SingleOrDefaultAsync(ct)
                : null;
            // The reverse relation: every customer whose PayerId points at this one.
            var payerOf = await db.Customers.AsNoTracking().Where(c => c.PayerId == id)
                .OrderBy(c => c.Name).Select(c => new CustomerRefDto(c.Id, c.Name, c.City, c.IsActive)).ToListAsync(ct);
            // Ordering descending on a bool puts the default address (true) first, then the rest
            // by name.
            var delivery = customer.DeliveryAddresses.OrderByDescending(a => a.IsDefault).ThenBy(a => a.Name).Select(ToDto).ToList();
            var contacts = customer.Contacts.OrderBy(c => c.Name)
                .Select(c => new CustomerContactDto(c.Id, c.Name, c.Position, c.Email, c.Phone, c.Note)).ToList();
            var open = await orders.OpenOrdersGrossAsync(id, ct);
            return new CustomerCardDto(recipients, delivery, contacts, open)
            {
                BankAccounts = customer.BankAccounts.OrderByDescending(a => a.IsDefault).ThenBy(a => a.Number)
                    .Select(ToDto).ToList(),
                Registry = new CustomerRegistryInfo(
                    customer.Regon, customer.Krs, customer.VatStatus, customer.VatCheckedAt, customer.VatCheckRequestId),
                Payer = payer,
                PayerOf = payerOf
            };
        }).RequirePermission("sales.orders.view");

        // Orders are loaded with their Lines and projected only after ToListAsync, in memory.
        // Newest first, capped at CardListLimit.
        group.MapGet("/{id:guid}/orders", async (Guid id, SalesDbContext db, CancellationToken ct) =>
            (await db.Orders.AsNoTracking().Include(o => o.Lines).Where(o => o.CustomerId == id)
                .OrderByDescending(o => o.CreatedAt).Take(CardListLimit)
                .ToListAsync(ct))
                .Select(o => new CustomerOrderDto(o.Id, o.Number, o.Status, o.CreatedAt, o.GrossTotal, o.RecipientName))
                .ToList()).RequirePermission("sales.orders.view");

        // Unlike orders, the projection runs inside the database query, so only the listed columns
        // are read.
        group.MapGet("/{id:guid}/documents", async (Guid id, SalesDbContext db, CancellationToken ct) =>
            (await db.Documents.AsNoTracking().Where(d => d.CustomerId == id)
                .OrderByDescending(d => d.IssuedAt).Take(CardListLimit)
                .Select(d => new CustomerDocumentDto(d.Id, d.Number, d.IssuedAt, d.DueDate, d.PaymentMethod, d.GrossTotal))
                .ToListAsync(ct))).RequirePermission("sales.orders.view");

        group.MapPost("/{id:guid}/bank-accounts", async (Guid id, SaveCustomerBankAccountRequest request, SalesDbContext db, CancellationToken ct) =>
        {
            // The customer is loaded with its bank accounts so AddBankAccount sees the existing
            // ones. The returned account is added to the context explicitly, and the fourth
            // argument is always false on this path.
            var account = (await FindAsync(db.Customers.Include(c => c.BankAccounts), id, ct)).AddBankAccount(request.Number, request.Description, request.IsDefault, false);
            db.Add(account);
            return Results.Ok(new CreatedResponse(account.Id));
        }).RequirePermission("sales.customers.manage");

        group.MapPut("/{id:guid}/bank-accounts/{accountId:guid}", async (Guid id, Guid accountId, SaveCustomerBankAccountRequest request, SalesDbContext db, CancellationToken ct) =>
        {
            (await FindAsync(db.Customers.Include(c => c.BankAccounts), id, ct)).UpdateBankAccount(accountId, request.Number, request.Description, request.IsDefault);
            return Results.NoContent();
        }).RequirePermission("sales.customers.manage");

        group.MapDelete("/{id:guid}/bank-accounts/{accountId:guid}", async (Guid id, Guid accountId, SalesDbContext db, CancellationToken ct) =>
        {
            (await FindAsync(db.Customers.Include(c => c.BankAccounts), id, ct)).RemoveBankAccount(accountId);
            return Results.NoContent();
        }).RequirePermission("sales.customers.manage");

        // Applies registry data to an existing customer. Bank accounts and contacts are loaded so
        // ApplyRegistry works against the current collections.
        group.MapPost("/{id:guid}/registry", async (Guid id, ApplyRegistryDataRequest request, SalesDbContext db, CancellationToken ct) =>
        {
            var customer = await FindAsync(db.Customers.Include(c => c.BankAccounts).Include(c => c.Contacts), id, ct);
            // Each null field in the request keeps the stored value, while Email and IsActive are
            // never taken from the request. For example, a request with only City "Kraków" changes
            // the city and keeps the name, tax ID, street and postal code.
            customer.Update(
                request.Name ?? customer.Name,
                request.TaxId ?? customer.TaxId,
                customer.Email,
                request.Street ?? customer.Street,
                request.PostalCode ?? customer.PostalCode,
                request.City ?? customer.City,
                customer.IsActive);
            // The customer is tracked here, so ApplyRegistry adds each row returned by
            // customer.ApplyRegistry to the context.
            ApplyRegistry(customer, request, db);
            return Results.NoContent();
        }).RequirePermission("sales.customers.manage");

        // Przypisuje lub zdejmuje płatnika klienta. Płatnikiem może być tylko aktywny
        // klient. Klient, który sam jest czyimś płatnikiem, nie może dostać własnego
        // płatnika.
        group.MapPut("/{id:guid}/payer", async (Guid id, SetPayerRequest request,
            SalesDbContext db, CancellationToken ct) =>
        {
            var customer = await FindAsync(db.Customers, id, ct);
            // A missing payer Id removes the payer (null). A given Id must match an active
            // customer, otherwise "customer_unknown" is thrown.
            var payer = request.PayerId is { } payerId
                ? await db.Customers.Include(c => c.Recipients)
                    .SingleOrDefaultAsync(c => c.Id == payerId && c.IsActive, ct)
                    ?? throw new DomainException("customer_unknown")
                : null;
            // Only checked when a payer is being set. Clearing the payer is allowed even if other
            // customers use this one as their payer.
            if (payer is not null && await db.Customers.AnyAsync(c => c.PayerId == id, ct))
                throw new DomainException("customer_is_payer", customer.Name);
            customer.SetPayer(payer);
            return Results.NoContent();
        }).RequirePermission("sales.customers.manage");

        // Ustawia pełną listę odbiorców (zastępuje obecną). Odbiorcą może być tylko
        // klient inny niż on sam; każdy musi istnieć, żeby nie zostawić wiszącego ID.
        group.MapPut("/{id:guid}/recipients", async (Guid id, SetRecipientsRequest request, SalesDbContext db, CancellationToken ct) =>
        {
            var customer = await FindAsync(db.Customers.Include(c => c.Recipients), id, ct);
            // Duplicates and the customer's own Id are removed before the existence check. For
            // example, [A, A, id] gives wanted [A]; if A exists, existing has 1 item and the
            // counts match.
            var wanted = request.RecipientIds.Distinct().Where(r => r != id).ToList();
            var existing = await db.Customers.Where(c => wanted.Contains(c.Id)).Select(c => c.Id).ToListAsync(ct);
            // Any Id with no matching customer makes existing shorter than wanted, so one unknown
            // Id rejects the whole list.
            if (existing.Count != wanted.Count) throw new DomainException("customer_unknown");
            customer.SetRecipients(request.RecipientIds);
            return Results.NoContent();
        }).RequirePermission("sales.customers.manage");

        group.MapPost("/{id:guid}/addresses", async (Guid id, SaveDeliveryAddressRequest request, SalesDbContext db, CancellationToken ct) =>
        {
            // New addresses, contacts and bank accounts follow the same pattern: load the customer
            // with that collection, let the entity create the child, then add it to the context
            // and return its Id.
            var address = (await FindAsync(db.Customers.Include(c => c.DeliveryAddresses), id, ct)).AddDeliveryAddress(Data(request));
            db.Add(address);
            return Results.Ok(new CreatedResponse(address.Id));
        }).WithValidation<SaveDeliveryAddressRequest>().RequirePermission("sales.customers.manage");

        group.MapPut("/{id:guid}/addresses/{addressId:guid}", async (Guid id, Guid addressId, SaveDeliveryAddressRequest request, SalesDbContext db, CancellationToken ct) =>
        {
            (await FindAsync(db.Customers.Include(c => c.DeliveryAddresses), id, ct)).UpdateDeliveryAddress(addressId, Data(request));
            return Results.NoContent();
        }).WithValidation<SaveDeliveryAddressRequest>().RequirePermission("sales.customers.manage");

        group.MapDelete("/{id:guid}/addresses/{addressId:guid}", async (Guid id, Guid addressId, SalesDbContext db, CancellationToken ct) =>
        {
            (await FindAsync(db.Customers.Include(c => c.DeliveryAddresses), id, ct)).RemoveDeliveryAddress(addressId);
            return Results.NoContent();
        }).RequirePermission("sales.customers.manage");

        group.MapPost("/{id:guid}/contacts", async (Guid id, SaveCustomerContactRequest request, SalesDbContext db, CancellationToken ct) =>
        {
            var contact = (await FindAsync(db.Customers.Include(c => c.Contacts), id, ct)).AddContact(Data(request));
            db.Add(contact);
            return Results.Ok(new CreatedResponse(contact.Id));
        }).WithValidation<SaveCustomerContactRequest>().RequirePermission("sales.customers.manage");

        group.MapPut("/{id:guid}/contacts/{contactId:guid}", async (Guid id, Guid contactId, SaveCustomerContactRequest request, SalesDbContext db, CancellationToken ct) =>
        {
            (await FindAsync(db.Customers.Include(c => c.Contacts), id, ct)).UpdateContact(contactId, Data(request));
            return Results.NoContent();
        }).WithValidation<SaveCustomerContactRequest>().RequirePermission("sales.customers.manage");

        group.MapDelete("/{id:guid}/contacts/{contactId:guid}", async (Guid id, Guid contactId, SalesDbContext db, CancellationToken ct) =>
        {
            (await FindAsync(db.Customers.Include(c => c.Contacts), id, ct)).RemoveContact(contactId);
            return Results.NoContent();
        }).RequirePermission("sales.customers.manage");

        // Opcje dostawy dla zamówienia: adresy samego klienta i adresy jego aktywnych
        // odbiorców, razem z warunkami handlowymi klienta.
        group.MapGet("/{id:guid}/delivery-options", async (Guid id, SalesDbContext db, CancellationToken ct) =>
        {
            // Recipients are only Ids here; their customers and addresses are loaded in the next
            // query.
            var customer = await FindAsync(db.Customers.AsNoTracking().AsSplitQuery()
                .Include(c => c.DeliveryAddresses).Include(c => c.Recipients), id, ct);
            var recipientIds = customer.Recipients.Select(r => r.RecipientId).ToList();
            // Only active recipient customers are included, with their delivery addresses, sorted
            // by name.
            var ofRecipients = await db.Customers.AsNoTracking().Include(c => c.DeliveryAddresses)
                .Where(c => recipientIds.Contains(c.Id) && c.IsActive).OrderBy(c => c.Name).ToListAsync(ct);
            // Adres odbiorcy (RecipientId != null) ma prefiks nazwy odbiorcy: z wielu
            // odbiorców tego samego klienta inaczej byłyby identyczne.
            var options = customer.DeliveryAddresses.Select(a =>
                    new DeliveryOptionDto(a.Id, null, string.Join(", ", a.Lines()), a.IsDefault))
                .Concat(ofRecipients.SelectMany(r => r.DeliveryAddresses.Select(a =>
                    new DeliveryOptionDto(a.Id, r.Id, r.Name + ": " + string.Join(", ", a.Lines()), a.IsDefault))))
                .ToList();
            // Discount, payment method and term come from the customer itself, not from the chosen
            // recipient.
            return new OrderDeliveryOptionsDto(
                ofRecipients.Select(r => new CustomerRefDto(r.Id, r.Name, r.City, r.IsActive)).ToList(),
                options, customer.DiscountPercent, customer.PaymentMethod, customer.PaymentTermDays);
        }).RequirePermission("sales.orders.view");
    }

    /// <summary>
    /// customFields is null for the list endpoint and filled only for the single-record endpoint.
    /// </summary>
    private static CustomerDto ToDto(Customer c, IReadOnlyDictionary<string, string>? customFields = null) =>
        new(c.Id, c.Name, c.TaxId, c.Email, c.Street, c.PostalCode, c.City, c.IsActive, customFields)
        {
            Type = c.Type, Roles = c.Roles, CreditLimit = c.CreditLimit,
            PaymentTermDays = c.PaymentTermDays, PaymentMethod = c.PaymentMethod,
            DiscountPercent = c.DiscountPercent, Currency = c.Currency,
            DocumentsEmail = c.DocumentsEmail, RequiresVerification = c.RequiresVerification,
            GroupId = c.GroupId,
            PayerId = c.PayerId,
            InheritPaymentMethod = c.InheritPaymentMethod, InheritPaymentTermDays = c.InheritPaymentTermDays,
            InheritDiscount = c.InheritDiscount, VatStatus = c.VatStatus
        };

    // Wiersze zwrócone przez ApplyRegistry dodaje się do kontekstu tylko dla klienta,
    // który jest już śledzony; nowy klient wnosi je razem z sobą przy Add.
    private static void ApplyRegistry(Customer customer, ApplyRegistryDataRequest request, SalesDbContext db)
    {
        // A new customer that has not been added yet is Detached. An existing one loaded through
        // FindAsync in a tracking query is not.
        var tracked = db.Entry(customer).State != EntityState.Detached;
        // customer.ApplyRegistry is called and its result is enumerated in both cases. The Where
        // only decides whether each returned row is passed to db.Add.
        foreach (var entity in customer.ApplyRegistry(request).Where(_ => tracked)) db.Add(entity);
    }

    /// <summary>
    /// Maps a bank account, including its registry origin and white-list check fields, which only
    /// the registry path sets.
    /// </summary>
    private static CustomerBankAccountDto ToDto(CustomerBankAccount a) =>
        new(a.Id, a.Number, a.Description, a.IsDefault, a.FromRegistry, a.OnWhiteList, a.CheckedAt, a.CheckRequestId);

    private static DeliveryAddressDto ToDto(DeliveryAddress a) =>
        new(a.Id, a.Name, a.Street, a.PostalCode, a.City, a.Country, a.Note, a.IsDefault);

    /// <summary>Wspólna część zapisu klienta, przy tworzeniu i aktualizacji.</summary>
    private static void Apply(Customer customer, SaveCustomerRequest request)
    {
        customer.Update(
            request.Name,
            request.TaxId,
            request.Email,
            request.Street,
            request.PostalCode,
            request.City,
            request.IsActive);
        customer.SetDocumentsEmail(
            DocumentsEmails.Split(request.DocumentsEmail) is { Count: > 0 } addresses
                ? string.Join(", ", addresses) : null);
        customer.Classify(request.Type, request.Roles);
        customer.SetTerms(request.CreditLimit, request.PaymentTermDays, request.PaymentMethod, request.DiscountPercent);
    }

    /// <summary>
    /// Ustawia walutę klienta. Nową walutę sprawdza się w słowniku (musi istnieć
    /// i być aktywna); dotychczasowa przechodzi bez sprawdzenia.
    /// </summary>
    private static async Task SetCurrencyAsync(Customer customer, string? currency, IReferenceData dictionaries, CancellationToken ct)
    {
        // Read before SetCurrency so it can be compared with the value after the change.
        var previous = customer.Currency;
        customer.SetCurrency(currency);
        // The code is read back from the entity, not from the argument, so the check sees whatever
        // SetCurrency stored.
        var code = customer.Currency;
        // A null currency or an unchanged one skips the lookup. For example, a stored "EUR" that
        // has since become inactive still passes when "EUR" is sent again, but a switch to an
        // inactive code throws "document_currency_unknown".
        var changed = code != null && code != previous;
        if (changed && !(await dictionaries.GetCurrenciesAsync(ct)).Any(c => c.Code == code && c.IsActive))
            throw new DomainException("document_currency_unknown", code);
    }

    /// <summary>
    /// Copies the address request into AddressData field by field, for both add and update.
    /// </summary>
    private static AddressData Data(SaveDeliveryAddressRequest r) =>
        new(r.Name, r.Street, r.PostalCode, r.City, r.Country, r.Note, r.IsDefault);

    private static ContactData Data(SaveCustomerContactRequest r) => new(r.Name, r.Position, r.Email, r.Phone, r.Note);

    /// <summary>
    /// Callers decide tracking and includes through the query they pass in. A missing Id ends the
    /// request with NotFoundException for Customer.
    /// </summary>
    private static async Task<Customer> FindAsync(IQueryable<Customer> customers, Guid id, CancellationToken ct) =>
        await customers.SingleOrDefaultAsync(c => c.Id == id, ct)
        ?? throw new NotFoundException(nameof(Customer), id);
}
