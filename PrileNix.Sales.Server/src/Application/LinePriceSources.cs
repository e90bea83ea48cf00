/*
 * Labels each requested order line with where its price came from. A non-catalog customer price
 * source is used when the line's list price and discount match it; otherwise the line is "catalog"
 * or "manual", depending on a comparison with the product. ResolveAsync loads products, and
 * customer prices where they apply, for the distinct product ids, then calls Resolve on each line,
 * changing the requests in place.
 */
using PrileNix.Catalog.Contracts;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Domain;

namespace PrileNix.Sales.Server.Application;

public sealed class LinePriceSources(ICustomerPrices prices, IProductCatalog products)
{
    private static readonly IReadOnlyDictionary<Guid, SalesPrice> None = new Dictionary<Guid, SalesPrice>();

    public async Task<IReadOnlyDictionary<Guid, SalesPrice>> ResolveAsync(Guid? customerId, DateOnly day, PriceBasis basis,
        DocumentRate? rate, IReadOnlyCollection<SalesOrderLineRequest> lines, CancellationToken cancellationToken)
    {
        // Empty input skips both lookups and returns the shared empty dictionary.
        if (lines.Count == 0) return None;
        var ids = lines.Select(l => l.ProductId).Distinct().ToList();
        var known = await products.GetAsync(ids, cancellationToken);

        // Price sources are only asked when there is no document rate.
        var all = prices.HasSources && rate is null
            ? await prices.GetLinePricesAsync(new PriceQuery(customerId, day, ids), cancellationToken)
            : None;

        // A product or price missing for an id reaches Resolve as null. The returned dictionary is
        // the fetched price set, which is empty when a rate is present or no sources exist.
        foreach (var line in lines) Resolve(line, basis, rate, known.GetValueOrDefault(line.ProductId), all.GetValueOrDefault(line.ProductId));
        return all;
    }

    public static void Resolve(SalesOrderLineRequest line, PriceBasis basis, DocumentRate? rate, ProductSnapshot? product, SalesPrice? price)
    {
        var list = SalesCalculation.ListOf(line, basis);
        var discount = SalesCalculation.OwnDiscount(line);
        // A price matches in two ways. Either the line keeps the price's own discount and its list
        // equals price.ListPrice, or the line has no discount and its list equals price.NetPrice,
        // with the discount already folded into that price. Both sides are compared through
        // SamePrice, with the price taken as net.
        if (price is not null && price.Source.Kind != "catalog" &&
            (discount == price.LineDiscountPercent && SalesLineRules.SamePrice(list, basis, price.ListPrice, PriceBasis.Net, line.VatRate) ||
             discount == 0 && SalesLineRules.SamePrice(list, basis, price.NetPrice, PriceBasis.Net, line.VatRate)))
        {
            line.PriceSource = price.Source.Kind;
            line.PriceSourceText = PricedLine.Clip(price.Source.Description, 200);
            line.NoHeaderDiscount = price.ExcludesCustomerDiscount;
            line.PriceBinding = price.IsBinding;
            return;
        }
        // Match data set by an earlier call is cleared, so re-resolving a line leaves no stale
        // flags. Without a product snapshot the line always becomes "manual".
        line.PriceSourceText = null;
        line.NoHeaderDiscount = false;
        line.PriceBinding = false;
        line.PriceSource = product is not null && IsCatalog(list, basis, rate, product) ? "catalog" : "manual";
    }

    // With a document rate the list is compared against the product's own price
    // in that currency if one is entered, otherwise against the catalog price
    // converted with the rate. Without a rate the catalog price itself is used.
    public static bool IsCatalog(decimal list, PriceBasis basis, DocumentRate? rate, ProductSnapshot product)
    {
        if (rate is null) return SalesLineRules.SamePrice(list, basis, product.NetPrice, PriceBasis.Net, product.VatRate);
        return product.CurrencyPrices.TryGetValue(rate.Currency, out var own)
            ? SalesLineRules.SamePrice(list, basis, own, PriceBasis.Net, product.VatRate)
            : list == CurrencyCalculator.CatalogPrice(product.NetPrice, product.VatRate, basis, rate.Rate, null);
    }
}
