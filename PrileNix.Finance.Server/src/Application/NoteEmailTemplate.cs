/*
 * Builds the client email for one accounting note. It reads the note without tracking and looks up
 * the customer's contact for the documents address. It then fills a Polish subject and body with
 * the note's kind, number, title and total, and names the PDF after the number with slashes turned
 * into underscores.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Finance.Contracts;
using PrileNix.Sales.Contracts;
using PrileNix.Finance.Server.Infrastructure;

namespace PrileNix.Finance.Server.Application;

/// <summary>
/// Client mail for an accounting note: the customer's documents address, the note's own number, and the
/// document itself, numbers sluggified in the file name.
/// </summary>
public sealed class NoteEmailTemplate(FinanceDbContext db, ICustomerLookup customers) : IEmailTemplateProvider
{
    public async Task<EmailTemplate?> GetAsync(Guid recordId, CancellationToken cancellationToken)
    {
        var note = await db.AccountingNotes.AsNoTracking().SingleOrDefaultAsync(n => n.Id == recordId, cancellationToken);
        // An unknown id gives no template instead of an error.
        if (note is null) return null;

        // Any kind other than Debit is worded as a credit note; the lower-cased form is reused
        // inside the body sentence.
        var kind = note.Kind == AccountingNoteKind.Debit ? "Nota obciążeniowa" : "Nota uznaniowa";
        var contact = await customers.GetContactAsync(note.CustomerId, cancellationToken);
        // To stays null when the customer has no contact.
        return new EmailTemplate(
            To: contact?.DocumentsEmail,
            Subject: $"{kind} {note.Number}",
            Body: $"""
                Dzień dobry,

                w załączniku przesyłamy dokument {kind.ToLowerInvariant()} {note.Number} ({note.Title}) na kwotę {note.Total:N2} zł.

                Pozdrawiamy
                """,
            FileName: note.Number.Replace('/', '_') + ".pdf",
            CustomerId: note.CustomerId);
    }
}
