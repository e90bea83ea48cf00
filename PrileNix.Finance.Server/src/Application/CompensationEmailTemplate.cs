using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Finance.Contracts;
using PrileNix.Sales.Contracts;
using PrileNix.Finance.Server.Infrastructure;

namespace PrileNix.Finance.Server.Application;

/// <summary>
/// Client mail for a compensation declaration: the customer's documents address, the declaration's own number,
/// and the document itself as an attachment with the number sluggified in the file name.
/// </summary>
public sealed class CompensationEmailTemplate(FinanceDbContext db, ICustomerLookup customers) : IEmailTemplateProvider
{
    public async Task<EmailTemplate?> GetAsync(Guid recordId, CancellationToken cancellationToken)
    {
        var compensation = await db.Compensations.AsNoTracking().SingleOrDefaultAsync(c => c.Id == recordId, cancellationToken);
        // Without a declaration there is no template.
        if (compensation is null) return null;

        // The recipient is null when the customer has no contact or no documents address.
        var contact = await customers.GetContactAsync(compensation.CustomerId, cancellationToken);
        // {compensation.Total:N2} formats with the current culture. Slashes in the number become
        // underscores in the attachment name, so "K/3/9" gives "K_3_9.pdf".
        return new EmailTemplate(
            To: contact?.DocumentsEmail,
            Subject: $"Oświadczenie o potrąceniu {compensation.Number}",
            Body: $"""
                Dzień dobry,

                w załączniku przesyłamy oświadczenie o potrąceniu wzajemnych wierzytelności {compensation.Number} na kwotę {compensation.Total:N2} zł.

                Pozdrawiamy
                """,
            FileName: compensation.Number.Replace('/', '_') + ".pdf",
            CustomerId: compensation.CustomerId);
    }
}
