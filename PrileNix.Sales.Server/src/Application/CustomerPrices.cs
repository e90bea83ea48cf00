using Microsoft.EntityFrameworkCore;
using PrileNix.Catalog.Contracts;
using PrileNix.Contracts.Dictionaries;
using PrileNix.Contracts.Server;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

/// <inheritdoc cref="ICustomerPrices" />
internal sealed class CustomerPrices(
    SalesDbContext db,
    IProductCatalog catalog,
    IEnumerable<ISalesPriceSource> sources,
    TimeProvider clock,
    IPluginAvailability? availability = null) : ICustomerPrices
{
    /// <summary>
    /// Filled once by Active and then reused for every later call on this instance.
    /// </summary>
    private List<ISalesPriceSource>? _active;

    /// <summary>
    /// Only <em>available</em> price providers, highest priority first. Resolved on first use rather than at
    /// construction: a provider's availability depends on tenant configuration, which resolves after the services.
    /// </summary>
    private List<ISalesPriceSource> Active => _active ??= [.. sources
        .Where(s => availability?.IsAvailable(s) ?? true)
        .OrderByDescending(s => s.Priority)];

    /// <inheritdoc />
    public bool HasSources => Active.Count > 0; 

    /// <inheritdoc />
    public async Task<IReadOnlyDictionary<Guid, CustomerPrice>> GetAsync(
        Guid customerId, IReadOnlyCollection<Guid> productIds, CancellationToken cancellationToken = default)
    {
        // An unknown customer, or one without a discount, yields null, which counts as no customer
        // discount below.
        var discount = await db.Customers.AsNoTracking()
            .Where(c => c.Id == customerId).Select(c => (decimal?)c.DiscountPercent)
            .SingleOrDefaultAsync(cancellationToken);
        var products = await catalog.GetAsync(productIds, cancellationToken); 
        // The price date is the local calendar day of the injected clock.
        var lines = await PricesAsync(new PriceQuery(customerId, DateOnly.FromDateTime(clock.GetLocalNow().DateTime), productIds), products, cancellationToken);
        return products.Values.ToDictionary(p => p.Id, p =>
        {
            // Always present, because PricesAsync builds its entries from these same products and
            // only replaces existing keys.
            var line = lines[p.Id];
            // A line flagged ExcludesCustomerDiscount keeps only its own line discount.
            var total = DocumentCalculator.TotalDiscount(
                line.LineDiscountPercent, line.ExcludesCustomerDiscount ? 0 : discount ?? 0, DiscountCombination.Multiplicative);
            var net = DocumentCalculator.Discounted(line.ListPrice, total);
            return new CustomerPrice(p.Id, line.ListPrice, total, net, p.VatRate,
                DictionaryRules.VatCodeOf(p.VatCode, p.VatRate),
                DocumentCalculator.GrossOf(net, p.VatRate)) { Source = line.Source };
        });
    }

    /// <summary>
    /// Asks the active providers in order of priority, each only about the products that still carry the catalogue
    /// price.
    ///
    /// <para>An answer is kept only for a product of the document, with a list price that is not negative and a line
    /// discount between 0 and 100 percent. Every product no provider named keeps its catalogue price.</para>
    /// </summary>
    private async Task<Dictionary<Guid, SalesPrice>> PricesAsync(
        PriceQuery query, IReadOnlyDictionary<Guid, ProductSnapshot> products, CancellationToken cancellationToken)
    {
        // Built for the fallback before it is known whether anything is active at all -- zero providers is the normal
        // state on a tenant without a price plugin, and the catalogue price must then survive unchanged.
        var lines = products.Values.ToDictionary(p => p.Id, p =>
            new SalesPrice(p.Id, p.NetPrice, 0m, PriceSource.Catalog));

        // Highest priority first, so a higher provider claims a product before a lower one is
        // asked.
        foreach (var source in Active)
        {
            // Only the products no provider has named yet; a price a provider already gave is not asked for again.
            var asked = lines.Values.Where(l => l.Source.Kind == "catalog").Select(l => l.ProductId).ToList();
            // Every product already has a provider price, so lower priorities are not asked.
            if (asked.Count is 0) break;

            // Providers get the catalogue net price of every product, not only of those asked.
            foreach (var (productId, line) in await source.GetAsync(
                query with { ProductIds = [.. asked] },
                products.Values.ToDictionary(p => p.Id, p => p.NetPrice), cancellationToken))
            {
                // Whatever a provider hands back is discarded unless the product belongs to the document and the
                // price and discount are within range.
                var isOurs = lines.TryGetValue(productId, out var ours);
                if (!isOurs || line.ListPrice < 0 || line.LineDiscountPercent is < 0 or > 100) continue;

                // The key wins over the ProductId the provider put inside the line.
                lines[productId] = line with { ProductId = productId };
            }
        }
        return lines;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyDictionary<Guid, SalesPrice>> GetLinePricesAsync(
        PriceQuery query, CancellationToken cancellationToken = default)
    {
        // Ids the catalogue does not return get no entry in the result.
        var products = await catalog.GetAsync(query.ProductIds, cancellationToken);
        return await PricesAsync(query, products, cancellationToken);
    }
}
