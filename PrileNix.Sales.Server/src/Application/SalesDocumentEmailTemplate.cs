/*
 * Builds the e-mail for one sales document by loading it read-only by id, naming its kind from its
 * type and looking up the customer's documents address. It returns null for a missing or archived
 * document.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Domain;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

/// <summary>Szablon wysyłki dla dokumentu sprzedaży: załącznik to PDF, treść buduje wiadomość z numerem i kwotą, adresatem jest e-mail klienta do dokumentów.</summary>
internal sealed class SalesDocumentEmailTemplate : IEmailTemplateProvider
{
    private readonly SalesDbContext db;
    private readonly ICustomerLookup customers;

    public SalesDocumentEmailTemplate(SalesDbContext db, ICustomerLookup customers) { this.db = db; this.customers = customers; }

    public async Task<EmailTemplate?> GetAsync(Guid recordId, CancellationToken cancellationToken)
    {
        // SingleOrDefaultAsync throws if more than one document matches the id.
        var document = await db.Documents.AsNoTracking().SingleOrDefaultAsync(x => x.Id == recordId, cancellationToken);
        if (document is null || document.IsArchived) return null;
        // Corrections and receipt returns share one label, and any other type falls back to
        // "Faktura".
        var kind = document.Type switch { SalesDocumentType.Receipt => "Paragon", SalesDocumentType.Proforma => "Faktura zaliczkowa", SalesDocumentType.Correction or SalesDocumentType.ReceiptReturn => "Faktura korygująca", _ => "Faktura" };
        // Without a customer id, the contact and so the recipient stay null.
        var contact = document.CustomerId is { } customerId ? await customers.GetContactAsync(customerId, cancellationToken) : null;
        // The amount prefers CurrencyGross, and the currency defaults to "zł". Slashes are
        // swapped, so the number "FV/12/A" becomes "FV_12_A.pdf".
        return new(contact?.DocumentsEmail, $"{kind} {document.Number}", $"Dzień dobry,\n\nw załączniku przesyłamy dokument {document.Number} na kwotę {document.CurrencyGross ?? document.GrossTotal:N2} {document.Currency ?? "zł"}.\n\nPozdrawiamy", $"{document.Number.Replace('/', '_')}.pdf", document.CustomerId);
    }
}
