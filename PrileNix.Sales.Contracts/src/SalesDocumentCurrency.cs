namespace PrileNix.Sales.Contracts;

/// Doklad ve vlastní měně: součty a ceny pozic nahradí hodnotami v měně dokladu.
/// Bez vlastní měny je doklad vrácen beze změny.
public static class SalesDocumentCurrency
{
    public static SalesDocumentDetailDto InOwnCurrency(this SalesDocumentDetailDto document)
    {
        var own = document.Currency;
        // Lines without their own currency keep their base-currency values.
        return own is null ? document : document with
        {
            NetTotal = own.NetTotal,
            VatTotal = own.VatTotal,
            GrossTotal = own.GrossTotal,
            // ToPay is the base amount after the prepayment; without a deduction it is the own gross.
            ToPay = document.ToPay == document.GrossTotal ? own.GrossTotal : CurrencyCalculator.FromBase(document.ToPay, own.Rate),
            Lines = document.Lines.Select(line => line.Currency is null ? line : line with
            {
                ListPrice = line.Currency.ListPrice,
                NetPrice = line.Currency.NetPrice,
                GrossPrice = line.Currency.GrossPrice,
                NetValue = line.Currency.NetValue,
                VatValue = line.Currency.VatValue,
                GrossValue = line.Currency.GrossValue
            }).ToList()
        };
    }
}
