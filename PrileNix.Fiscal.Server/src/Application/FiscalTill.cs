using PrileNix.Domain;
using PrileNix.Fiscal.Contracts;
using PrileNix.Fiscal.Server.Domain;
using PrileNix.Fiscal.Server.Posnet;
using PrileNix.Sales.Contracts;

namespace PrileNix.Fiscal.Server.Application;

/// <summary>
/// Fiscal operations of the cash desk: document receipts and the cash drawer of the point of sale's printer.
/// </summary>
internal sealed class FiscalTill(FiscalService fiscal) : IFiscalTill
{
    /// <summary>Returns the fiscal state of the document.</summary>
    public Task<DocumentFiscalDto> ReceiptAsync(Guid documentId, CancellationToken cancellationToken = default)
        => fiscal.ForDocumentAsync(documentId, cancellationToken);

    /// <summary>Prints the fiscal receipt of the document.</summary>
    public Task<DocumentFiscalDto> PrintReceiptAsync(Guid documentId, CancellationToken cancellationToken = default)
        => fiscal.PrintDocumentAsync(documentId, cancellationToken);

    /// <summary>Tells whether the receipt printer of the point of sale has a cash drawer.</summary>
    public async Task<bool> HasDrawerAsync(Guid pointOfSaleId, Guid? printerId,
        CancellationToken cancellationToken = default)
    {
        // Resolved with the same arguments as OpenDrawerAsync, so a true answer refers to the
        // printer the drawer command would reach.
        var printer = await fiscal.ReceiptPrinterAsync(SalesDocumentType.Receipt, null,
            pointOfSaleId, cancellationToken, printerId);
        // A point of sale with no receipt printer reports no drawer rather than failing.
        return printer is not null && printer.HasDrawer;
    }

    /// <summary>Opens the cash drawer of the receipt printer of the point of sale.</summary>
    public async Task OpenDrawerAsync(Guid pointOfSaleId, Guid? printerId,
        CancellationToken cancellationToken = default)
    {
        // Unlike HasDrawerAsync, a missing printer is an error here, raised as fiscal_drawer_none.
        var printer = await fiscal.ReceiptPrinterAsync(SalesDocumentType.Receipt, null,
            pointOfSaleId, cancellationToken, printerId)
            ?? throw new DomainException("fiscal_drawer_none", "");
        // Uses the resolved printer's id, which is set even when printerId is null.
        await fiscal.OpenDrawerByHandAsync(printer.Id, anyPoint: false, cancellationToken: cancellationToken);
    }
}
