using PrileNix.Inventory.Contracts;

namespace PrileNix.Inventory.Server.Application;

/// <summary>
/// Adapter внутренних документов Inventory поверх общей <see cref="InternalDocumentService"/>.
/// </summary>
internal sealed class InternalStockDocumentsService : IInternalStockDocuments
{
	private readonly InternalDocumentService documents;
	private readonly PrileNix.Contracts.Server.IUnitOfWork unitOfWork;

	public InternalStockDocumentsService(InternalDocumentService documents, PrileNix.Contracts.Server.IUnitOfWork unitOfWork)
	{
		this.documents = documents;
		this.unitOfWork = unitOfWork;
	}

	/// <summary>
	/// Creating and posting run inside one unit-of-work call, so a failure while posting leaves no
	/// half-created document. Posting is requested in the request body; a service caller may create
	/// every internal type, write-offs included.
	/// </summary>
	public Task<InternalStockDocumentResult> CreateAsync(InternalStockDocument document, CancellationToken cancellationToken = default) =>
		unitOfWork.ExecuteAsync(async ct =>
		{
			var movement = await documents.CreateAsync(new SaveInternalDocumentRequest
			{
				Type = document.Type,
				WarehouseId = document.WarehouseId,
				ReasonCode = document.ReasonCode,
				Note = document.Note,
				Post = true,
				Lines = document.Lines.Select(l => new InternalDocumentLineRequest
				{
					ProductId = l.ProductId,
					Quantity = l.Quantity,
					UnitPrice = l.UnitPrice,
					Incoming = l.Incoming,
				}).ToList(),
			}, canWriteOff: true, ct, reference: document.Reference);
			// Only the identifier and number go back to the caller.
			return new InternalStockDocumentResult(movement.Id, movement.Number);
		}, cancellationToken);
}
