/*
 * Checks a sales document's fiscal print jobs before cancellation and turns their states into
 * notices. A job still printing blocks the cancel. A printed receipt gives an advisory that needs
 * the delete-printed permission. Pending or failed jobs give an advisory-blocking notice. Each
 * case adds at most one notice, so an empty list means no fiscal objection.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Documents;
using PrileNix.Fiscal.Contracts;
using PrileNix.Fiscal.Server.Infrastructure;
using PrileNix.Sales.Contracts;


namespace PrileNix.Fiscal.Server;

internal sealed class FiscalCancelGuard(FiscalDbContext db) : ISalesDocumentCancelGuard
{
    public async Task<IReadOnlyList<DeleteNotice>> CheckAsync(
        SalesDocumentCancellation document, CancellationToken cancellationToken = default)
    {
        List<Domain.FiscalJob> jobs = await db.Jobs.AsNoTracking()
            .Where(j => j.DocumentId == document.DocumentId)
            .ToListAsync(cancellationToken);
        var notices = new List<DeleteNotice>();
        if (jobs.Any(j => j.Status == FiscalJobStatus.Printing))
            notices.Add(new DeleteNotice(DeleteNoticeKind.Blocking, "document_fiscal_printing", document.Number));
        if (jobs.Any(j => j.Status == FiscalJobStatus.Printed && j.Kind == FiscalJobKind.Receipt))
            notices.Add(new DeleteNotice(DeleteNoticeKind.Advisory, "fiscal_printed", document.Number) { Permission = "fiscal.delete_printed" });
        if (jobs.Any(j => j.Status is FiscalJobStatus.Pending or FiscalJobStatus.Failed))
            notices.Add(new DeleteNotice(DeleteNoticeKind.AdvisoryBlocking, "fiscal_jobs", null));
        return notices;
    }
}
