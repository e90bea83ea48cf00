/*
 * Till operations on a document's fiscal receipt and a point of sale's cash drawer; every method
 * is asynchronous and cancellable.
 */
namespace PrileNix.Fiscal.Contracts;

public interface IFiscalTill
{
	Task<DocumentFiscalDto> ReceiptAsync(Guid documentId, CancellationToken cancellationToken = default);
	Task<DocumentFiscalDto> PrintReceiptAsync(Guid documentId, CancellationToken cancellationToken = default);
	/// <summary>
	/// printerId is nullable here and in OpenDrawerAsync, which takes the same pair of identifiers.
	/// </summary>
	Task<bool> HasDrawerAsync(Guid pointOfSaleId, Guid? printerId, CancellationToken cancellationToken = default);
	Task OpenDrawerAsync(Guid pointOfSaleId, Guid? printerId, CancellationToken cancellationToken = default);
}
