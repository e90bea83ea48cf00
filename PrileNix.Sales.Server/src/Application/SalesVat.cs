using PrileNix.Contracts.Dictionaries;
using PrileNix.Contracts.Server;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Server.Application;

/// <summary>
/// Resolution of the VAT rates on a sales document's lines from the VAT rate catalogue
/// (dictionaries reference data).
/// </summary>
internal static class SalesVat
{
    /// <summary>
    /// Sets <c>VatCode</c> and <c>VatRate</c> on every line from the rate the catalogue
    /// resolves for the line's current code and rate on the given day.
    /// </summary>
    public static async Task ResolveAsync(
        this IReferenceData data,
        IEnumerable<SalesOrderLineRequest> lines,
        DateOnly day,
        CancellationToken cancellationToken)
    {
        // The catalogue is loaded once for all lines, not once per line.
        var rates = await data.GetVatRatesAsync(cancellationToken);
        foreach (var line in lines)
        {
            var rate = ReferenceDataExtensions.ResolveVatRate(rates, line.VatCode, line.VatRate, day);
            // Both values are overwritten with the catalogue's, so the request's own code and rate
            // only act as the lookup key.
            line.VatCode = rate.Code;
            line.VatRate = rate.Rate;
        }
    }
}
