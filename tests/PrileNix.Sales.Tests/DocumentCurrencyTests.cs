using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Tests;

/// <summary>A document in its own currency as the document view and the KSeF invoice show it.</summary>
public sealed class DocumentCurrencyTests
{
    [Fact]
    public void The_amount_to_pay_in_the_own_currency_keeps_the_prepayment_deducted()
    {
        var own = new DocumentCurrencyDto("EUR", 4m, new DateOnly(2025, 3, 3), "042/A/NBP/2025", 100m, 23m, 123m);
        var document = new SalesDocumentDetailDto(Guid.NewGuid(), "FV/1/2025", SalesDocumentType.Invoice, DateTimeOffset.UtcNow,
            null, "Kunde", null, null, null, null, null, null, null, 400m, 92m, 492m, [])
        { Currency = own, ToPay = 92m };

        Assert.Equal(23m, document.InOwnCurrency().ToPay);
        Assert.Equal(123m, (document with { ToPay = 492m }).InOwnCurrency().ToPay);
    }
}
