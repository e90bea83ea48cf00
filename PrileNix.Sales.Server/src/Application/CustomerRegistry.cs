/*
 * Looks up and maintains customer records in the sales database: matching by custom fields, tax
 * ids and private email, and creating customers or filling in contacts, roles and delivery
 * addresses. The lookups read with AsNoTracking, while every write runs inside
 * unitOfWork.ExecuteAsync and ends with its own SaveChangesAsync. Writes on an existing customer
 * load it by id first and throw NotFoundException when it is absent. Tax ids and address fields
 * pass through the private helpers Digits, Same and Squash before comparison, so formatting
 * differences do not split one record into several matches.
 */
using System.Text.Json;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using Microsoft.EntityFrameworkCore;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Domain;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

internal sealed class CustomerRegistry(SalesDbContext db, IUnitOfWork unitOfWork, ICustomFieldService customFields) : ICustomerRegistry
{
    public async Task<IReadOnlyList<Guid>> FindByCustomFieldsAsync(IReadOnlyDictionary<string, string> values, CancellationToken cancellationToken = default)
    {
        // An empty dictionary returns no ids straight away instead of querying with an empty JSON
        // object.
        if (values.Count == 0)
        {
            return [];
        }

        // The pairs become one JSON object, and a customer matches when its stored CustomFields
        // contain all of them, so {"region":"north"} also finds customers with more keys; active
        // customers sort first, then by name.
        string wanted = JsonSerializer.Serialize(values);
        return await db.Customers
            .AsNoTracking()
            .Where(c => EF.Functions.JsonContains(c.CustomFields, wanted))
            .OrderByDescending(c => c.IsActive)
            .ThenBy(c => c.Name)
            .Select(c => c.Id)
            .ToListAsync(cancellationToken);
    }

    public Task SetCustomFieldsAsync(Guid customerId, IReadOnlyDictionary<string, string> values, CancellationToken cancellationToken = default) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            Customer customer = await db.Customers.SingleOrDefaultAsync(c => c.Id == customerId, ct) ?? throw new NotFoundException("Customer", customerId);
            // Stored fields are read first and incoming keys overwrite them, so passing {"a":"1"}
            // to a customer holding {"a":"0","b":"2"} yields {"a":"1","b":"2"}; keys not mentioned
            // are kept.
            var merged = customFields.Read(customer.CustomFields);
            foreach ((string key, string value) in values)
            {
                merged[key] = value;
            }
            // NormalizeAsync receives the "sales.customer" scope, the merged set and the
            // previously stored value, and its result is what gets stored.
            customer.SetCustomFields(await customFields.NormalizeAsync("sales.customer", merged, customer.CustomFields, ct));
            await db.SaveChangesAsync(ct);
        }, cancellationToken);

    public async Task<IReadOnlyDictionary<string, IReadOnlyList<CustomerTaxIdMatch>>> FindByTaxIdsAsync(IEnumerable<string> taxIds, CancellationToken cancellationToken = default)
    {
        // Each id is reduced to digits, inputs with none are dropped, and the set makes "123-456"
        // and "123456" one key.
        var wanted = taxIds.Select(Digits).Where(d => d.Length > 0).ToHashSet();
        if (wanted.Count == 0)
        {
            return new Dictionary<string, IReadOnlyList<CustomerTaxIdMatch>>();
        }
        // Every customer with a tax id is loaded because stored values may contain punctuation, so
        // the digit comparison happens in memory.
        var candidates =
            await db.Customers.AsNoTracking().Where(c => c.TaxId != null).Select(c => new { c.Id, c.Name, c.TaxId, c.IsActive, c.Type, c.RequiresVerification }).ToListAsync(cancellationToken);
        // Only keys with at least one match appear; each list orders active first, then
        // IsCustomer, then those not requiring verification, then name in the current culture.
        return candidates.Select(c => (Key: Digits(c.TaxId), Match: new CustomerTaxIdMatch(c.Id, c.Name, c.IsActive, c.Type == CustomerType.Person, c.RequiresVerification))).Where(x => wanted.Contains(x.Key)).GroupBy(x => x.Key).ToDictionary(g => g.Key, g => (IReadOnlyList<CustomerTaxIdMatch>)g.Select(x => x.Match).OrderByDescending(m => m.IsActive).ThenByDescending(m => m.IsCustomer).ThenBy(m => m.RequiresVerification).ThenBy(m => m.Name, StringComparer.CurrentCulture).ToList());
    }

    public Task<Guid> CreateAsync(NewCustomerData data, CancellationToken cancellationToken = default) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            // The trimmed name is cut to 200 characters, so a 250-character name keeps its first
            // 200.
            var customer = new Customer(data.Name.Trim()[..Math.Min(200, data.Name.Trim().Length)]);
            // Passing customer.Name keeps the truncated name, and the new customer is always
            // active.
            customer.Update(customer.Name, data.TaxId, data.Email, data.Street, data.PostalCode, data.City, true);
            // Roles are applied only when supplied.
            if (data.Roles is { } roles)
            {
                customer.Classify(customer.Type, roles);
            }
            // A contact is created only for a non-blank phone; its name falls back to the customer
            // name.
            if (!string.IsNullOrWhiteSpace(data.Phone))
            {
                customer.AddContact(new ContactData(ContactName(data.ContactName, customer.Name), null, data.Email, data.Phone.Trim(), null));
            }
            db.Customers.Add(customer);
            await db.SaveChangesAsync(ct);
            return customer.Id;
        }, cancellationToken);

    /// <summary>Fills a missing email/phone from what an invoice named — and only that: an existing address is the contractor's truth and is never overwritten by guessed data, which just breeds duplicates.</summary>
    public Task CompleteContactAsync(Guid customerId, string? email, string? phone, string? contactName, CancellationToken cancellationToken = default) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            Customer customer = await db.Customers.Include(c => c.Contacts).SingleOrDefaultAsync(c => c.Id == customerId, ct) ?? throw new NotFoundException("Customer", customerId);
            // Blank values become null so the checks below treat them as absent.
            email = string.IsNullOrWhiteSpace(email) ? null : email.Trim();
            phone = string.IsNullOrWhiteSpace(phone) ? null : phone.Trim();

            if (email is not null && string.IsNullOrWhiteSpace(customer.Email))
            {
                customer.Update(customer.Name, customer.TaxId, email, customer.Street, customer.PostalCode, customer.City, customer.IsActive);
            }
            // A phone is added only when no existing contact has one; the new contact also carries
            // the trimmed email, which may be null.
            if (phone is not null && customer.Contacts.All(c => string.IsNullOrWhiteSpace(c.Phone)))
            {
                customer.AddContact(new ContactData(ContactName(contactName, customer.Name), null, email, phone, null));
            }
            await db.SaveChangesAsync(ct);
        }, cancellationToken);

    // Without a contact name the customer's name is reused rather than failing: that beats losing the row.
    private static string ContactName(string? name, string fallback)
    {
        var trimmed = string.IsNullOrWhiteSpace(name) ? fallback : name.Trim();
        return trimmed.Length > 200 ? trimmed[..200] : trimmed;
    }

    public Task AddRolesAsync(Guid customerId, CustomerRoles roles, CancellationToken cancellationToken = default) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            Customer customer = await db.Customers.SingleOrDefaultAsync(c => c.Id == customerId, ct) ?? throw new NotFoundException("Customer", customerId);
            // Classify runs only when a requested role is missing, and the OR never removes roles:
            // holding A and adding A|B sets A|B.
            if ((customer.Roles & roles) != roles)
            {
                customer.Classify(customer.Type, customer.Roles | roles);
            }
            await db.SaveChangesAsync(ct);
        }, cancellationToken);

    public async Task<Guid?> FindPrivateByEmailAsync(string email, CancellationToken cancellationToken = default)
    {
        // Lowercasing both sides makes the match case-insensitive; a blank email returns null
        // without querying.
        string wanted = email.Trim().ToLowerInvariant();
        if (wanted.Length == 0)
        {
            return null;
        }
        // Only active customers with no tax id qualify; the match may be the customer's own email
        // or any contact's, and the first by name wins.
        List<Guid> found = await db.Customers.AsNoTracking()
            .Where(c => c.IsActive && (c.TaxId == null || c.TaxId == ""))
            .Where(c => (c.Email != null && c.Email.ToLower() == wanted) || c.Contacts.Any(x => x.Email != null && x.Email.ToLower() == wanted))
            .OrderBy(c => c.Name)
            .Select(c => c.Id)
            .Take(1)
            .ToListAsync(cancellationToken);
        return found.Count > 0 ? found[0] : null;
    }

    /// <summary>
    /// Reuses a recipient the customer has already been delivered to — wording aside, the same name, street, postcode and city — instead
    /// of filing one more near-identical copy every time an invoice arrives.
    /// </summary>
    public Task<Guid> EnsureDeliveryAddressAsync(Guid customerId, NewDeliveryAddress address, CancellationToken cancellationToken = default) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            Customer customer = await db.Customers.Include(c => c.DeliveryAddresses).SingleOrDefaultAsync(c => c.Id == customerId, ct) ?? throw new NotFoundException("Customer", customerId);
            // Country is not compared, so the same address with a different country reuses the
            // existing row.
            DeliveryAddress? existing = customer.DeliveryAddresses.FirstOrDefault(a => Same(a.Name, address.Name) && Same(a.Street, address.Street) && Same(a.PostalCode, address.PostalCode) && Same(a.City, address.City));
            if (existing is not null)
            {
                return existing.Id;
            }

            string name = address.Name.Trim();
            // Only the name is trimmed and capped at 200; the other fields are stored as given.
            DeliveryAddress added = customer.AddDeliveryAddress(new AddressData(name.Length > 200 ? name[..200] : name, address.Street, address.PostalCode, address.City, address.Country, null, false));
            await db.SaveChangesAsync(ct);
            return added.Id;
        }, cancellationToken);

    private static bool Same(string? a, string? b) => Squash(a) == Squash(b);

    /// <summary>
    /// Collapses runs of spaces, trims and lowercases, so "  Main   St " becomes "main st"; null
    /// and an empty value compare equal, and only the space character is treated as a separator.
    /// </summary>
    private static string Squash(string? value) => string.Join(' ', (value ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();

    // Strips the punctuation people write into an NIP ("123-456-32-18") so the stored form and the candidate can be compared as one string.
    private static string Digits(string? value) => new((value ?? "").Where(char.IsAsciiDigit).ToArray());
}
