/*
 * Handles the cancellation of a sales document from the KSeF side. A guard turns each stored
 * submission of the document into a delete notice. After cancellation, an event handler removes
 * the submissions that should no longer be sent. Both select rows of db.Submissions by DocumentId.
 * The guard only reads them without tracking, while the handler loads tracked entities so
 * RemoveRange can mark them for deletion.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Documents;
using PrileNix.Contracts.Server;
using PrileNix.Ksef.Contracts;
using PrileNix.Ksef.Server.Domain;
using PrileNix.Ksef.Server.Infrastructure;
using PrileNix.Sales.Contracts;

namespace PrileNix.Ksef.Server.Application;

/// <summary>
/// Gdy faktura poszła do KSeF, usunięcie ze Sprzedaży jest ostrzeżeniem, nie blokadą.
/// </summary>
internal sealed class KsefCancelGuard(KsefDbContext db) : ISalesDocumentCancelGuard
{
    /// <summary>
    /// Each submission gives exactly one notice, so a document with no submissions yields an empty
    /// list.
    /// </summary>
    public async Task<IReadOnlyList<DeleteNotice>> CheckAsync(SalesDocumentCancellation document, CancellationToken cancellationToken = default)
    {
        var submissions = await db.Submissions.AsNoTracking()
            .Where(s => s.DocumentId == document.DocumentId)
            .ToListAsync(cancellationToken);

        // Conditions are checked in order: Accepted, then frozen, then a pending submission that
        // has a session or invoice reference, and otherwise a generic AdvisoryBlocking notice with
        // no argument.
        return [.. submissions.Select<KsefSubmission, DeleteNotice>(
            s => s is { Status: KsefSubmissionStatus.Accepted }
                ? new(DeleteNoticeKind.Advisory, "ksef_accepted", s.KsefNumber ?? s.DocumentNumber) { Permission = "ksef.delete_sent" }
                : s.IsFrozen
                    ? new(DeleteNoticeKind.Advisory, "ksef_offline", s.DocumentNumber) { Permission = "ksef.delete_sent" }
                    : s.Status is KsefSubmissionStatus.Pending && (s.SessionReference is not null || s.InvoiceReference is not null)
                        ? new(DeleteNoticeKind.Blocking, "ksef_document_sending", s.DocumentNumber)
                        : new(DeleteNoticeKind.AdvisoryBlocking, "ksef_submission", null))];
    }
}

/// <summary>
/// Gdy nadawca usunie dokument, nie wysłany do KSeF, niczego nie ma już wysyłać.
/// </summary>
internal sealed class KsefDocumentCancelledHandler(KsefDbContext db) : IDomainEventHandler<SalesDocumentCancelledEvent>
{
    public async Task HandleAsync(SalesDocumentCancelledEvent domainEvent, CancellationToken cancellationToken)
    {
        var submissions = await db.Submissions.Where(s => s.DocumentId == domainEvent.DocumentId).ToListAsync(cancellationToken);
        // && binds tighter than ||, so a Deleted event removes every submission, while otherwise
        // accepted or frozen ones are kept.
        db.Submissions.RemoveRange(submissions.Where(s => domainEvent.Deleted || s.Status is not KsefSubmissionStatus.Accepted && !s.IsFrozen));
    }
}
