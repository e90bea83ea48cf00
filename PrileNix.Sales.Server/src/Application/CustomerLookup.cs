/*
 * Answers customer queries for other sales code by reading the Customers set of SalesDbContext,
 * joining CustomerGroups for group names and loading Contacts and DeliveryAddresses when needed.
 * Every query uses AsNoTracking, so nothing returned is tracked by the context. An unknown
 * customer id gives an empty or null result, or a missing key, rather than an error.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

// Server-side, read-only implementation of ICustomerLookup
internal sealed class CustomerLookup(SalesDbContext db, ICustomFieldService customFields) : ICustomerLookup
{
    public async Task<IReadOnlyDictionary<string, string>>
        GetCustomFieldsAsync(Guid customerId, CancellationToken cancellationToken = default)
    {
        // The projected value is null both when no customer matches and when its CustomFields
        // column is null.
        string? cf = await db.Customers.AsNoTracking()
            .Where(c => c.Id == customerId)
            .Select(c => c.CustomFields)
            .FirstOrDefaultAsync(cancellationToken);
        // Either case yields an empty dictionary; otherwise the stored text is parsed by the
        // custom-field service.
        return cf is null ? new Dictionary<string, string>() : customFields.Read(cf);
    }

    public async Task<IReadOnlyList<DeliveryAddressDto>>
        GetDeliveryAddressesAsync(Guid customerId,
                                  CancellationToken cancellationToken = default)
    {
        var list = await db.Customers.AsNoTracking()
            .Where(c => c.Id == customerId)
            .SelectMany(c => c.DeliveryAddresses)
            .ToListAsync(cancellationToken);

        // Sorting runs in memory after loading: descending on the bool puts default addresses
        // first, then names in current-culture order.
        return list.OrderByDescending(a => a.IsDefault)
                   .ThenBy(a => a.Name, StringComparer.CurrentCulture)
                   .Select(a => new DeliveryAddressDto(
                       a.Id, a.Name, a.Street, a.PostalCode, a.City,
                       a.Country, a.Note, a.IsDefault))
                   .ToList();
    }

    /// <summary>
    /// An inner join, so a customer with no matching group gives null, the same as an unknown id.
    /// </summary>
    public async Task<string?> GetGroupNameAsync(Guid customerId,
                                                  CancellationToken cancellationToken = default) =>
        await db.Customers.AsNoTracking()
                .Join(db.CustomerGroups.AsNoTracking(),
                      c => c.GroupId, g => g.Id, (c, g) => new { Customer = c, Group = g })
                .Where(x => x.Customer.Id == customerId)
                .Select(x => x.Group.Name)
                .FirstOrDefaultAsync(cancellationToken);

    public async Task<CustomerContactInfo?> GetContactAsync(Guid customerId,
                                                             CancellationToken cancellationToken = default)
    {
        var c = await db.Customers.AsNoTracking()
            .Include(c => c.Contacts)
            .SingleOrDefaultAsync(c => c.Id == customerId, cancellationToken);
        if (c is null) return null;

        var contacts = c.Contacts.OrderBy(c => c.Name).ToList();
        // The customer's own email wins; otherwise the first contact by name that has one is used,
        // while the phone comes only from contacts.
        string? email = c.Email ?? contacts.FirstOrDefault(c => c.Email is not null)?.Email;
        return new CustomerContactInfo(
            c.Id, c.Name, email,
            contacts.FirstOrDefault(c => c.Phone is not null)?.Phone)
        { DocumentsEmail = DocumentsEmails.For(c.DocumentsEmail, email) };
    }

    public async Task<IReadOnlyDictionary<Guid, CustomerSnapshot>>
        GetAsync(IEnumerable<Guid> ids, CancellationToken cancellationToken = default)
    {
        // Duplicate ids are dropped, and ids with no customer are simply absent from the result;
        // keys stay unique because Id identifies a customer.
        var list = ids.Distinct().ToList();
        return await db.Customers.AsNoTracking()
            .Where(c => list.Contains(c.Id))
            .Select(c => new CustomerSnapshot(c.Id, c.Name, c.TaxId, c.IsActive, c.CreditLimit)
            {
                Street = c.Street, PostalCode = c.PostalCode, City = c.City,
                PaymentTermDays = c.PaymentTermDays, PaymentMethod = c.PaymentMethod,
                Roles = c.Roles, Currency = c.Currency, GroupId = c.GroupId,
                DiscountPercent = c.DiscountPercent
            })
            .ToDictionaryAsync(c => c.Id, cancellationToken);
    }
}
