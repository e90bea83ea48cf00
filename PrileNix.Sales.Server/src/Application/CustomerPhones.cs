/*
 * Finds a phone for notifications: non-null contact phones of one customer, ordered by contact
 * name. The first phone that PhoneNumbers.Mobile accepts is returned.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Notifications;
using PrileNix.Contracts.Server;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

/// <summary>
/// Telefony kontaktów odbiorcy pod port powiadomień: wszystkie podane, pierwszy poprawny obowiązuje.
/// </summary>
internal sealed class CustomerPhones(SalesDbContext db) : INotificationCustomerPhones
{
    public async Task<string?> PhoneAsync(Guid customerId, CancellationToken cancellationToken)
    {
        var phones = await db.Customers.AsNoTracking()
            .Where(c => c.Id == customerId)
            .SelectMany(c => c.Contacts)
            .Where(c => c.Phone != null)
            .OrderBy(c => c.Name)
            .Select(c => c.Phone)
            .ToListAsync(cancellationToken);
        // The filter runs in memory on the loaded list and returns null when the customer has no
        // contacts or no phone passes.
        return phones.FirstOrDefault(p => PhoneNumbers.Mobile(p!) is not null);
    }
}
