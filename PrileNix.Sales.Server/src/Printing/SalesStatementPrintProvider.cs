using Microsoft.Extensions.Localization;
using PrileNix.Contracts.Server;
using PrileNix.Domain;

namespace PrileNix.Sales.Server.Printing;

/// <summary>
/// A statement: the invoice's printed content under the statement title, with a note naming the
/// document type it stands for placed before the invoice's own notes.
/// </summary>
internal sealed class SalesStatementPrintProvider(SalesInvoicePrintProvider invoice, IStringLocalizer localizer) : IPrintDataProvider
{
    public async Task<PrintDocument> GetAsync(Guid id, PrintContext context, CancellationToken cancellationToken)
    {
        // The invoice's own title becomes the document type named in the note.
        var document = await invoice.GetAsync(id, context, cancellationToken);
        var ofType = document.Title;
        document.Title = localizer["Sales.Statement.Title"];
        var note = localizer["Sales.Statement.Note", ofType].Value;
        // The statement note always comes first, with the invoice notes on the following line.
        document.Notes = string.IsNullOrWhiteSpace(document.Notes) ? note : note + "\n" + document.Notes;
        return document;
    }

    public Task<Guid?> FindLatestAsync(CancellationToken cancellationToken) => invoice.FindLatestAsync(cancellationToken);
    public Task<Guid?> CustomerOfAsync(Guid id, CancellationToken cancellationToken) => invoice.CustomerOfAsync(id, cancellationToken);
}

/// <summary>Picks the print form for a stored sales document: the confirmation form when the check for it
/// reports nothing against the document, otherwise the statement.</summary>
public static class SalesDocumentPrint
{
    /// <summary>
    /// A null result from the check picks the confirmation form. A DomainException from the check
    /// falls back to the statement, and any other exception propagates.
    /// </summary>
    public static async Task<string> ChooseAsync(IPrintRenderer prints, Guid documentId, CancellationToken cancellationToken)
    {
        try
        {
            var ksef = await prints.CheckAsync("ksef.confirmation", documentId, cancellationToken);
            return ksef is null ? "ksef.confirmation" : "sales.statement";
        }
        catch (DomainException)
        {
            return "sales.statement";
        }
    }
}
