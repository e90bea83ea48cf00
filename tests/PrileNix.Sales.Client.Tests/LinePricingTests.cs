/*
 * Checks the client line arithmetic in LinePricing: how a line discount and a header discount
 * combine, the net and gross prices that follow, the totals over lines, and the list price a line
 * falls back to.
 */
using PrileNix.Sales.Client.Lines;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Client.Tests;

/// <summary>The order and sale lines' prices and totals as the lines editor shows them.</summary>
public class LinePricingTests
{
    [Fact]
    public void Line_and_header_discounts_combine_and_the_totals_follow()
    {
        var line = new SalesOrderLineRequest { ProductId = Guid.NewGuid(), Quantity = 2, ListPrice = 100m, DiscountPercent = 10m, VatRate = 23m };
        var header = new DocumentDiscount(10m, DiscountCombination.Multiplicative);

        // Multiplicative combining gives 1 − 0.9 × 0.9 = 0.19, so 19%. The net price is then 100 ×
        // 0.81 = 81 and the gross price 81 × 1.23 = 99.63. Summed per line, the totals are 2 × 81
        // = 162 net and 162 × 1.23 = 199.26 gross.
        Assert.Equal(19m, LinePricing.Discount(line, header));
        Assert.Equal(81m, LinePricing.NetPrice(line, PriceBasis.Net, header));
        Assert.Equal(99.63m, LinePricing.GrossPrice(line, PriceBasis.Net, header));

        var result = LinePricing.Calculate([line], PriceBasis.Net, VatCalculation.LineSum, header);
        Assert.Equal(162m, result.NetTotal);
        Assert.Equal(199.26m, result.GrossTotal);
    }

    [Fact]
    public void A_line_that_refuses_the_header_discount_keeps_only_its_own()
    {
        var line = new SalesOrderLineRequest { Quantity = 1, ListPrice = 100m, DiscountPercent = 5m, NoHeaderDiscount = true, VatRate = 23m };

        // NoHeaderDiscount drops the 50% header discount, leaving only the line's own 5%.
        Assert.Equal(5m, LinePricing.Discount(line, new DocumentDiscount(50m, DiscountCombination.Sum)));
    }

    [Fact]
    public void Without_a_list_price_a_gross_document_grosses_up_the_net_price()
    {
        var line = new SalesOrderLineRequest { Quantity = 1, NetPrice = 100m, VatRate = 23m };

        // On a gross basis the list price becomes the net 100 × 1.23. With no list price the line
        // takes no discount, even from the 10% header.
        Assert.Equal(123m, LinePricing.List(line, PriceBasis.Gross));
        Assert.Equal(0m, LinePricing.Discount(line, new DocumentDiscount(10m, DiscountCombination.Sum)));
    }
}
