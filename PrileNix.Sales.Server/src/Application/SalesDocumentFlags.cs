/*
 * Applies status changes to a sales document looked up by id through the shared database context.
 * Each method finds the document the same way and then calls the matching method on the document
 * itself. Only the fiscal receipt method saves, so the other two leave their changes tracked but
 * unsaved.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Domain;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Domain;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

internal sealed class SalesDocumentFlags(SalesDbContext db) : ISalesDocumentFlags
{
    public async Task ExcludeFromKsefAsync(Guid documentId, CancellationToken cancellationToken = default)
    {
        // The context's tracked entities are checked first, so a document added in this context
        // but not yet saved is still found, and one that is already loaded needs no query.
        var document = db.Documents.Local.FirstOrDefault(d => d.Id == documentId)
            ?? await db.Documents.SingleOrDefaultAsync(d => d.Id == documentId, cancellationToken)
            ?? throw new NotFoundException(nameof(SalesDocument), documentId);
        document.ExcludeFromKsef();
    }

    public async Task MarkToReceiptAsync(Guid documentId, CancellationToken cancellationToken = default)
    {
        var document = db.Documents.Local.FirstOrDefault(d => d.Id == documentId)
            ?? await db.Documents.SingleOrDefaultAsync(d => d.Id == documentId, cancellationToken)
            ?? throw new NotFoundException(nameof(SalesDocument), documentId);
        document.MarkToReceipt();
    }

    public async Task RecordFiscalReceiptAsync(
        Guid documentId, string fiscalNumber, string printerUniqueNumber, CancellationToken cancellationToken = default)
    {
        var document = db.Documents.Local.FirstOrDefault(d => d.Id == documentId)
            ?? await db.Documents.SingleOrDefaultAsync(d => d.Id == documentId, cancellationToken)
            ?? throw new NotFoundException(nameof(SalesDocument), documentId);
        document.RecordFiscalReceipt(fiscalNumber, printerUniqueNumber);
        // Saves every pending change in the context, not just this document's.
        await db.SaveChangesAsync(cancellationToken);
    }
}
