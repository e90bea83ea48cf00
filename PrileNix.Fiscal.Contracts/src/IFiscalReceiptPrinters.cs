/*
 * Asks, asynchronously and cancellably, whether a point of sale has a receipt printer.
 */
namespace PrileNix.Fiscal.Contracts;

public interface IFiscalReceiptPrinters
{
	Task<bool> HasReceiptPrinterAsync(Guid pointOfSaleId, CancellationToken cancellationToken = default);
}
