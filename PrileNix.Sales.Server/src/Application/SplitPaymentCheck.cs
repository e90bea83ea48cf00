/*
 * Decides whether a sales document needs split payment and records the result on it. For advance
 * invoices and documents settling advances, the linked order can raise the amount checked and can
 * supply the Annex15 flag from its products in the catalog.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Catalog.Contracts;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Domain;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

public sealed class SplitPaymentCheck(SalesDbContext db, IProductCatalog catalog)
{
    public async Task ApplyAsync(SalesDocument document, CancellationToken cancellationToken)
    {
        // Archived documents and types outside the rule keep their current flag unchanged.
        if (!SplitPaymentRule.Applies(document.Type) || document.IsArchived) return;
        var annex15 = document.Lines.Any(l => l.Annex15);
        var amount = document.GrossTotal;
        if ((document.Type == SalesDocumentType.AdvanceInvoice || document.SettlesAdvances)
            && document.OrderId is { } orderId)
        {
            var order = await db.Orders.AsNoTracking().Include(o => o.Lines)
                .SingleOrDefaultAsync(o => o.Id == orderId, cancellationToken);
            if (order != null)
            {
                // With both an exchange rate and an order currency gross, the order is converted
                // and rounded to cents, e.g. 1000 × 4.3251 = 4325.10; otherwise the order's own
                // gross total is used.
                var allocatedGross = document.ExchangeRate is { } docRate && order.CurrencyGross is { } origGross
                    ? Math.Round(origGross * docRate, 2)
                    : order.GrossTotal;
                // A prepayment is judged against the whole order: take the larger
                // of the document amount and the order's gross value.
                amount = Math.Max(amount, allocatedGross);
                if (!annex15)
                {
                    var ids = order.Lines.Select(l => l.ProductId).Where(id => id != Guid.Empty).Distinct();
                    var products = await catalog.GetAsync(ids, cancellationToken);
                    annex15 = products.Values.Any(p => p.Codes.Annex15);
                }
            }
        }
        document.SetSplitPaymentRequired(SplitPaymentRule.Required(
            document.Type, document.CustomerTaxId, document.VatTotal, amount, annex15));
    }
}
