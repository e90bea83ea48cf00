/*
 * Attaches a mail message to a customer or sales document, reusing a matching link instead of
 * duplicating it. A new link's title comes from the customer or document service; rows are queued,
 * not saved.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Domain;
using PrileNix.Mail.Server.Infrastructure;
using PrileNix.Sales.Contracts;

namespace PrileNix.Mail.Server.Application;

public sealed class MailLinks(MailDbContext db, ICustomerLookup customers, ISalesDocumentReader documents)
{
    public async Task AddAsync(MailMessage message, string kind, Guid targetId, bool manual, CancellationToken cancellationToken)
    {
        // Checks the in-memory collection before the database, so an unsaved link with the same
        // kind and target is still found.
        var link = message.Links.FirstOrDefault(l => l.Kind == kind && l.TargetId == targetId)
                   ?? await db.Links.FirstOrDefaultAsync(l => l.MessageId == message.Id && l.Kind == kind && l.TargetId == targetId, cancellationToken);
        if (link is not null)
        {
            // Re-adding revives an excluded link; the manual flag can be set here but never
            // cleared.
            link.Excluded = false;
            link.Manual |= manual;
            return;
        }
        var row = new MailLink
        {
            MessageId = message.Id,
            Kind = kind,
            TargetId = targetId,
            Title = await TitleAsync(kind, targetId, cancellationToken),
            Manual = manual,
        };
        // A message not yet saved takes the row through its own collection.
        if (db.Entry(message).State == EntityState.Added)
            message.Links.Add(row);
        else
            db.Links.Add(row);
    }

    public async Task<string> TitleAsync(string kind, Guid targetId, CancellationToken cancellationToken)
        => kind switch
        {
            "customer" => (await customers.GetAsync([targetId], cancellationToken)).GetValueOrDefault(targetId)?.Name ?? throw new NotFoundException("Customer", targetId),
            "sales.document" => (await documents.GetAsync(targetId, cancellationToken))?.Number ?? throw new NotFoundException("SalesDocument", targetId),
            _ => throw new DomainException("mail_link_kind_invalid", kind),
        };
}
