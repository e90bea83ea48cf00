/*
 * Removes a cancelled sales document's fiscal jobs: all of them if the document was deleted,
 * otherwise only pending or failed ones, so printing or printed jobs stay.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Fiscal.Contracts;
using PrileNix.Fiscal.Server.Domain;
using PrileNix.Fiscal.Server.Infrastructure;
using PrileNix.Sales.Contracts;


namespace PrileNix.Fiscal.Server;

internal sealed class FiscalDocumentCancelledHandler(FiscalDbContext db) : IDomainEventHandler<SalesDocumentCancelledEvent>
{
    public async Task HandleAsync(SalesDocumentCancelledEvent domainEvent, CancellationToken cancellationToken)
    {
        DbSet<FiscalJob> jobs = db.Jobs;
        // The query is tracked, so RemoveRange can mark the loaded jobs as deleted on the context.
        var tracked = await db.Jobs.Where(j => j.DocumentId == domainEvent.DocumentId
                && (domainEvent.Deleted
                    || j.Status == FiscalJobStatus.Pending || j.Status == FiscalJobStatus.Failed)).ToListAsync(cancellationToken);
        jobs.RemoveRange(tracked);
    }
}
