/*
 * Decides whether the current HTTP user may submit a sales order or a direct-sale document whose
 * prices, discounts, exchange rate or line texts differ from what the catalog, the customer's
 * price sources or the previously saved version would give. Each public check first reads
 * permission claims and returns early when the user holds enough of them. Otherwise it loads the
 * earlier order or draft and works out the price basis. It then tests every line against the
 * allowed origins and throws a DomainException carrying a code and the product name on the first
 * line that fails. Price equality always goes through SamePrice, so net and gross figures can be
 * compared.
 */
using System.Security.Claims;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using PrileNix.Domain;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Domain;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

/// <summary>
/// The HTTP context accessor is optional; without it, or when there is no current user, both public
/// checks return without checking anything.
/// </summary>
public sealed class SalesLineRules(SalesDbContext db,
    PrileNix.Catalog.Contracts.IProductCatalog products, DocumentDraftService drafts,
    SalesCalculation calculation, DocumentRates rates, ICustomerPrices prices,
    LinePriceSources priceSources, PrileNix.Contracts.Server.IBusinessCalendar calendar,
    Microsoft.AspNetCore.Http.IHttpContextAccessor? http = null)
{
    public async Task EnsureOrderAllowedAsync(CreateSalesOrderRequest request, Guid? orderId, CancellationToken cancellationToken)
    {
        var user = http?.HttpContext?.User;
        // Orders with a non-blank currency or with no lines are not checked at all.
        if (user is null || !string.IsNullOrWhiteSpace(request.Currency) || request.Lines.Count == 0) return;
        var priceOverride = user.HasClaim("permission", "sales.orders.price_override");
        var contractOverride = user.HasClaim("permission", "sales.prices.override_contract");
        if (priceOverride && contractOverride) return;

        // The saved order is null for a new order or an unknown id; any condition that depends on
        // it then fails, so nothing counts as kept.
        var before = orderId is null ? null : await db.Orders.AsNoTracking().Include(o => o.Lines)
            .SingleOrDefaultAsync(o => o.Id == orderId, cancellationToken);

        var taxId = await db.Customers.AsNoTracking().Where(c => c.Id == request.CustomerId)
            .Select(c => c.TaxId).SingleOrDefaultAsync(cancellationToken);
        // The price basis comes from the request first, then from the saved order, then from the
        // configured defaults for the order type and the customer's tax id.
        var defaults = request.PriceBasis ?? before?.PriceBasis ?? (await calculation.DefaultsAsync(cancellationToken)).For(SalesDocumentType.Order, taxId);

        var sourced = await priceSources.ResolveAsync(request.CustomerId, calendar.Today, defaults, null, request.Lines, cancellationToken);

        var known = await products.GetAsync(request.Lines.Select(l => l.ProductId), cancellationToken);
        // A binding sourced price may be replaced only if the line is unchanged from the saved
        // order: same product, same list price in either basis, and same own discount.
        if (!contractOverride) EnsureBinding(request.Lines, sourced, known,
            l => before is not null && before.Lines.Any(b => b.ProductId == l.ProductId
                && SamePrice(SalesCalculation.ListOf(l, defaults), defaults, b.ListPrice, before.PriceBasis, b.VatRate)
                && b.LineDiscountPercent == SalesCalculation.OwnDiscount(l)));

        if (priceOverride) return;

        // A manual price is rejected only for a known product with no saved line at the same
        // price, so products missing from the catalog pass.
        foreach (var line in request.Lines.Where(l => l.PriceSource == "manual"))
        {
            var list = SalesCalculation.ListOf(line, defaults);
            if (known.TryGetValue(line.ProductId, out var product)
                && before?.Lines.Any(b => b.ProductId == line.ProductId
                    && SamePrice(list, defaults, b.ListPrice, before.PriceBasis, b.VatRate)) != true)
                throw new DomainException("order_price_override_not_allowed", product.Name);
        }
    }

    /// <summary>
    /// A line fails only when its product has a binding sourced price, the line names a different
    /// source kind, and the kept predicate is false; lines without a sourced price always pass.
    /// </summary>
    private static void EnsureBinding(IEnumerable<SalesOrderLineRequest> lines,
        IReadOnlyDictionary<Guid, SalesPrice> sourced, IReadOnlyDictionary<Guid, PrileNix.Catalog.Contracts.ProductSnapshot> known,
        Func<SalesOrderLineRequest, bool> kept)
    {
        foreach (var line in lines)
            if (sourced.TryGetValue(line.ProductId, out var price) && price.IsBinding
                && line.PriceSource != price.Source.Kind && !kept(line))
                throw new DomainException("contract_price_override_not_allowed", known.GetValueOrDefault(line.ProductId)?.Name ?? "?");
    }

    /// <summary>
    /// Applies the same idea to direct-sale documents, checking exchange rate, contract binding,
    /// discounts and line details in turn, each skipped by its own permission.
    /// </summary>
    public async Task EnsureAllowedAsync(DirectSaleRequest request, Guid? draftId, CancellationToken cancellationToken)
    {
        var user = http?.HttpContext?.User;
        if (user is null) return;

        // The earlier state is the request stored in the draft, so it is compared field by field
        // with the new request.
        var before = draftId is null ? null : (await drafts.GetAsync(draftId.Value, cancellationToken)).Request;
        // Changing the exchange rate on a foreign-currency document needs its own permission, but
        // resubmitting the draft's rate does not.
        if (request.ExchangeRate is not null && !string.IsNullOrWhiteSpace(request.Currency)
            && request.ExchangeRate != before?.ExchangeRate && !user.HasClaim("permission", "sales.documents.exchange_rate"))
            throw new DomainException("document_rate_not_allowed");

        var lineDetails = user.HasClaim("permission", "sales.documents.line_details");
        var discounts = user.HasClaim("permission", "sales.documents.discounts");
        var contractOverride = user.HasClaim("permission", "sales.prices.override_contract");
        // Contract binding only matters when price sources exist, so without sources the two line
        // permissions alone are enough to return.
        if (lineDetails && discounts && (contractOverride || !prices.HasSources)) return;

        var defaults = await calculation.DefaultsAsync(cancellationToken);
        var (basis, customerDiscount) = await TermsAsync(request, defaults, cancellationToken);

        if (!contractOverride && prices.HasSources && string.IsNullOrWhiteSpace(request.Currency) && request.Lines.Count > 0)
        {
            // Document lines are copied into order line requests so that the shared source
            // resolution and EnsureBinding can be reused; only the listed fields are carried over.
            var lines = request.Lines.Select(l => new SalesOrderLineRequest { ProductId = l.ProductId, Quantity = l.Quantity,
                NetPrice = l.NetPrice, VatRate = l.VatRate, VatCode = l.VatCode, ListPrice = l.ListPrice,
                DiscountPercent = l.DiscountPercent }).ToList();
            var bound = await priceSources.ResolveAsync(request.CustomerId, drafts.IssueDay(request.IssueDate), basis,
                null, lines, cancellationToken);
            var issued = await products.GetAsync(request.Lines.Select(l => l.ProductId), cancellationToken);
            // The draft's prices are read in the draft's own basis, which may differ from the
            // current one if the customer or basis changed.
            var basisOfBefore = before is null ? basis : (await TermsAsync(before, defaults, cancellationToken)).Item1;
            EnsureBinding(lines, bound, issued, l => before is not null && before.Lines.Any(b => b.ProductId == l.ProductId
                && SamePrice(SalesCalculation.ListOf(l, basis), basis, SalesCalculation.ListOf(b, basisOfBefore), basisOfBefore, b.VatRate)
                && SalesCalculation.OwnDiscount(b) == SalesCalculation.OwnDiscount(l)));
        }
        if (lineDetails && discounts) return;

        // Sourced prices are fetched once per distinct product for the issue day, and the map is
        // empty for foreign-currency documents or when there are no sources.
        var sourced = prices.HasSources && string.IsNullOrWhiteSpace(request.Currency)
            ? await prices.GetLinePricesAsync(new PriceQuery(request.CustomerId, drafts.IssueDay(request.IssueDate),
                request.Lines.Select(l => l.ProductId).Distinct().ToList()), cancellationToken)
            : new Dictionary<Guid, SalesPrice>();

        // The draft is used as a discount precedent only if it belongs to the same customer, so
        // switching customer makes earlier discounts count for nothing.
        if (!discounts) EnsureDiscounts(request, before is { CustomerId: var c } && c == request.CustomerId ? before : null, customerDiscount, sourced);
        if (lineDetails) return;

        var known = await products.GetAsync(request.Lines.Select(l => l.ProductId), cancellationToken);
        // When CurrencyAsync yields null, the rate stays null and lines are compared with the
        // catalog net price instead of a currency price.
        var rate = await rates.CurrencyAsync(request.Currency, request.Type, cancellationToken) is null
            ? null
            : (await rates.ForInvoiceAsync(request, drafts.IssueDay(request.IssueDate), cancellationToken)).Rate;
        var basisOfBeforeDoc = before is null ? basis : (await TermsAsync(before, defaults, cancellationToken)).Item1;

        foreach (var line in request.Lines)
        {
            // A line is accepted if it matches the catalog, a sourced price, or any line of the
            // draft; products missing from the catalog are skipped.
            if (!known.TryGetValue(line.ProductId, out var product) || AsProduct(line, product, basis, rate)) continue;
            if (sourced.TryGetValue(line.ProductId, out var price) && AsSourced(line, product, price, basis)) continue;
            if (before?.Lines.Any(b => AsBefore(line, b, basis, basisOfBeforeDoc)) == true) continue;
            throw new DomainException("document_line_details_not_allowed", product.Name);
        }
    }

    /// <summary>
    /// Returns the price basis and the customer's discount, which is 0 when there is no customer or
    /// the customer id is not found.
    /// </summary>
    private async Task<(PriceBasis, decimal)> TermsAsync(DirectSaleRequest request, CalculationDefaults defaults, CancellationToken cancellationToken)
    {
        var customer = request.CustomerId is null ? null : await db.Customers.AsNoTracking()
            .Where(c => c.Id == request.CustomerId).Select(c => new { c.TaxId, c.DiscountPercent })
            .SingleOrDefaultAsync(cancellationToken);
        return (request.PriceBasis ?? defaults.For(request.Type, customer?.TaxId), customer?.DiscountPercent ?? 0);
    }

    /// <summary>
    /// A header discount must equal the customer's discount or the draft's. Each non-zero line
    /// discount must equal the sourced line discount or that of a draft line for the same product.
    /// </summary>
    private static void EnsureDiscounts(DirectSaleRequest request, DirectSaleRequest? before, decimal customerDiscount, IReadOnlyDictionary<Guid, SalesPrice> sourced)
    {
        if (request.DiscountPercent is { } discount && discount != customerDiscount
            && discount != before?.DiscountPercent)
            throw new DomainException("document_discount_not_allowed");

        foreach (var line in request.Lines)
            if (line.DiscountPercent is { } own && own != 0
                && (!sourced.TryGetValue(line.ProductId, out var price) || price.LineDiscountPercent != own)
                && before?.Lines.Any(b => b.ProductId == line.ProductId && b.DiscountPercent == own) != true)
                throw new DomainException("document_discount_not_allowed");
    }

    /// <summary>
    /// The name may be blank or equal to the catalog name after trimming, and the description must
    /// be blank. Without a rate, the price must match the catalog net price. With a rate, it must
    /// match the product's own price in that currency if one exists; otherwise it must exactly
    /// equal the catalog price converted at the rate.
    /// </summary>
    private static bool AsProduct(SalesOrderLineRequest line, PrileNix.Catalog.Contracts.ProductSnapshot product, PriceBasis basis, DocumentRate? rate)
    {
        if (!string.IsNullOrWhiteSpace(line.Name) && line.Name.Trim() != product.Name.Trim()) return false;
        if (!string.IsNullOrWhiteSpace(line.Description)) return false;
        if (VatCode(line) != PrileNix.Contracts.Dictionaries.DictionaryRules.VatCodeOf(product.VatCode, product.VatRate)) return false;
        if (rate is null) return SamePrice(List(line, basis, product.VatRate), basis, product.NetPrice, PriceBasis.Net, product.VatRate);
        if (!product.CurrencyPrices.TryGetValue(rate.Currency, out var perCurrency))
            return List(line, basis, product.VatRate)
                == CurrencyCalculator.CatalogPrice(product.NetPrice, product.VatRate, basis, rate.Rate, null);
        return SamePrice(List(line, basis, product.VatRate), basis, perCurrency, PriceBasis.Net, product.VatRate);
    }

    /// <summary>
    /// Besides the sourced list price, the sourced net price is also accepted, but only when the
    /// line has no discount of its own.
    /// </summary>
    private static bool AsSourced(SalesOrderLineRequest line, PrileNix.Catalog.Contracts.ProductSnapshot product, SalesPrice price, PriceBasis basis)
        => (string.IsNullOrWhiteSpace(line.Name) || line.Name.Trim() == product.Name.Trim())
            && string.IsNullOrWhiteSpace(line.Description)
            && VatCode(line) == PrileNix.Contracts.Dictionaries.DictionaryRules.VatCodeOf(product.VatCode, product.VatRate)
            && (SamePrice(List(line, basis, product.VatRate), basis, price.ListPrice, PriceBasis.Net, product.VatRate)
                || (line.DiscountPercent is null or 0
                    && SamePrice(List(line, basis, product.VatRate), basis, price.NetPrice, PriceBasis.Net, product.VatRate)));

    /// <summary>
    /// Unlike AsProduct, names and descriptions must match the draft line exactly after trimming,
    /// with null read as empty.
    /// </summary>
    private static bool AsBefore(SalesOrderLineRequest line, SalesOrderLineRequest before, PriceBasis basis, PriceBasis basisBefore)
        => line.ProductId == before.ProductId
            && (line.Name ?? "").Trim() == (before.Name ?? "").Trim()
            && (line.Description ?? "").Trim() == (before.Description ?? "").Trim()
            && VatCode(line) == VatCode(before)
            && SamePrice(List(line, basis, before.VatRate), basis, List(before, basisBefore, before.VatRate), basisBefore, before.VatRate);

    private static string? VatCode(SalesOrderLineRequest line) =>
        PrileNix.Contracts.Dictionaries.DictionaryRules.VatCodeOf(line.VatCode, line.VatRate);

    /// <summary>
    /// An explicit list price wins; otherwise the net price is used, grossed up at the given VAT
    /// rate when the basis is not Net.
    /// </summary>
    private static decimal List(SalesOrderLineRequest line, PriceBasis basis, decimal vatRate)
        => line.ListPrice ?? (basis != PriceBasis.Net
            ? DocumentCalculator.GrossOf(line.NetPrice, vatRate)
            : line.NetPrice);

    /// <summary>
    /// Within the same basis, the price must equal the expected value or its round trip (converted
    /// to the other basis and back), so a figure that has passed through one conversion still
    /// matches. Across bases, it must equal the converted value or the converted round trip.
    /// </summary>
    internal static bool SamePrice(decimal price, PriceBasis basis, decimal expected, PriceBasis expectedBasis, decimal vatRate)
    {
        var alternate = expectedBasis == PriceBasis.Net ? PriceBasis.Gross : PriceBasis.Net;
        var converted = DocumentCalculator.Convert(expected, vatRate, expectedBasis);
        var roundTrip = DocumentCalculator.Convert(converted, vatRate, alternate);
        return basis == expectedBasis
            ? price == expected || price == roundTrip
            : price == converted || price == DocumentCalculator.Convert(roundTrip, vatRate, expectedBasis);
    }
}
