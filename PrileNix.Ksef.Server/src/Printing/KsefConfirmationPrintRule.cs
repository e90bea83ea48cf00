using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Ksef.Server.Infrastructure;
using PrileNix.Sales.Contracts;

namespace PrileNix.Ksef.Server.Printing;

/// <summary>
/// A KSeF confirmation can only be printed for an invoice that was actually sent
/// and has a number — until then there is nothing to confirm.
/// </summary>
internal sealed class KsefConfirmationPrintRule : IPrintRule
{
    private readonly KsefDbContext db;
    private readonly ISalesDocumentReader documents;

    public KsefConfirmationPrintRule(KsefDbContext db, ISalesDocumentReader documents)
    {
        this.db = db;
        this.documents = documents;
    }

    public async Task<PrintBlock?> BlockAsync(string definition, Guid recordId, CancellationToken cancellationToken)
    {
        // Every other print definition passes through; this rule only guards the KSeF
        // confirmation.
        if (definition != "ksef.confirmation")
        {
            return null;
        }

        // Only an accepted submission lets the print through; a pending, failed or missing
        // submission blocks it.
        var sent = await db.Submissions
            .AsNoTracking()
            .AnyAsync(s => s.DocumentId == recordId && s.Status == Contracts.KsefSubmissionStatus.Accepted, cancellationToken);

        if (sent)
        {
            return null;
        }

        var document = await documents.GetAsync(recordId, cancellationToken);
        // The number only fills the message, so a document that cannot be found still blocks, with
        // an empty number.
        return new PrintBlock("invoice_not_in_ksef", document?.Number ?? "");
    }
}
