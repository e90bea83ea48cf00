using Microsoft.EntityFrameworkCore;
using PrileNix.Domain;
using PrileNix.Sales.Server.Domain;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

internal static class SalesPaymentChains
{
	// Загружает цепочку, к которой относится документ: корень (тот, у кого originalDocumentId = null)
	// и документы, ссылающиеся на него через originalDocumentId, а также ещё не перенесённые платежи
	// с documentId в этой цепочке. tracking=false — документы читаются без отслеживания,
	// true — с отслеживанием изменений.
	public static async Task<PaymentChain> LoadAsync(
		SalesDbContext db,
		Guid documentId,
		DateOnly today,
		bool tracking,
		CancellationToken cancellationToken)
	{
		var query = tracking ? db.Documents : db.Documents.AsNoTracking();

		var document = await query
			.SingleOrDefaultAsync(d => d.Id == documentId, cancellationToken)
			?? throw new NotFoundException(nameof(SalesDocument), documentId);

		// A follow-up's originalDocumentId is taken as the root, so the query below loads only
		// documents that point straight at that root. A document whose original is itself a
		// follow-up has no place in this chain.
		var rootId = document.OriginalDocumentId ?? document.Id;

		var documents = await query
			.Where(d => d.Id == rootId || d.OriginalDocumentId == rootId)
			.ToListAsync(cancellationToken);

		var ids = documents.Select(d => d.Id).ToList();
		var payments = await db.Payments
			.AsNoTracking()
			.Where(p => p.DocumentId != null && ids.Contains(p.DocumentId.Value) && p.TransferredAt == null)
			.ToListAsync(cancellationToken);

		// Single throws if the root row is absent, e.g. originalDocumentId names a document that
		// is not found.
		return new PaymentChain(documents.Single(d => d.Id == rootId), documents, payments, today);
	}

	// Цепочки документов с оплатой через продажи, не архивные. Документы группируются по корню,
	// платежи сопоставляются с документами цепочки по documentId; учитываются только ещё не
	// перенесённые платежи. Без customerId — все цепочки, с ним — только цепочки документов
	// этого покупателя.
	public static async Task<IReadOnlyList<PaymentChain>> TrackedAsync(
		SalesDbContext db,
		DateOnly today,
		Guid? customerId,
		CancellationToken cancellationToken)
	{
		var paymentsBySalesDocumentsQuery = db.Documents
			.AsNoTracking()
			.Where(d => d.PaymentsBySales && d.ArchiveSource == null);

		if (customerId is { } filteredCustomer)
			paymentsBySalesDocumentsQuery = paymentsBySalesDocumentsQuery.Where(d => d.CustomerId == filteredCustomer);

		// These ids can include follow-ups, not just roots. If a follow-up F matches but its
		// original R does not, the group keyed by R has no loaded root and is dropped below.
		var rootIds = await paymentsBySalesDocumentsQuery
			.Select(d => d.Id)
			.ToListAsync(cancellationToken);

		var documents = await db.Documents
			.AsNoTracking()
			.Where(d => rootIds.Contains(d.Id) || (d.OriginalDocumentId != null && rootIds.Contains(d.OriginalDocumentId.Value)))
			.ToListAsync(cancellationToken);

		var ids = documents.Select(d => d.Id).ToList();
		var payments = await db.Payments
			.AsNoTracking()
			.Where(p => p.DocumentId != null && ids.Contains(p.DocumentId.Value) && p.TransferredAt == null)
			.ToListAsync(cancellationToken);

		var byDocument = documents.ToDictionary(d => d.Id);
		return documents
			.GroupBy(d => d.OriginalDocumentId ?? d.Id)
			.Where(g => byDocument.ContainsKey(g.Key))
			.Select(g =>
			{
				var chainIds = g.Select(d => d.Id).ToHashSet();
				return new PaymentChain(
					byDocument[g.Key],
					g.ToList(),
					payments.Where(p => chainIds.Contains(p.DocumentId!.Value)).ToList(),
					today);
			})
			.ToList();
	}
}
