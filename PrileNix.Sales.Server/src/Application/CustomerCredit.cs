/*
 * Works out a customer's credit position by setting their stored credit limit against their open
 * amount: the gross of open orders plus each registered exposure's open amount.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

/// <inheritdoc cref="ICustomerCredit" />
internal sealed class CustomerCredit(
    SalesDbContext db,
    SalesOrderService orders,
    IEnumerable<ICustomerExposure> exposures) : ICustomerCredit
{
    /// <inheritdoc />
    public async Task<CustomerCreditState> GetAsync(Guid customerId, CancellationToken cancellationToken = default)
    {
        // An unknown customer yields the default value of the limit's type, not an error.
        var limit = await db.Customers.AsNoTracking()
            .Where(c => c.Id == customerId).Select(c => c.CreditLimit)
            .SingleOrDefaultAsync(cancellationToken);

        var open = await orders.OpenOrdersGrossAsync(customerId, cancellationToken);
        // Exposures are awaited one at a time. With none registered, only the order gross counts;
        // orders of 500 plus exposures of 120 and 30 give 650.
        foreach (var exposure in exposures) open += await exposure.GetOpenAmountAsync(customerId, cancellationToken);

        return new CustomerCreditState(limit, open);
    }
}
