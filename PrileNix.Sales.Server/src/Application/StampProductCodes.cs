using PrileNix.Catalog.Contracts;
using PrileNix.Contracts.Server;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

/// <summary>
/// Snapshots each document line's catalogue tax codes (GTU / Combined Nomenclature
/// tariff code / PKWiU / Annex XV reporting marker) from the product it sells when a
/// non-imported document is issued and whenever a document changes. Lines with an
/// empty product id get no stamped codes.
/// </summary>
internal sealed class StampProductCodes(
    SalesDbContext db, IProductCatalog catalog, SplitPaymentCheck splitPayment)
    : IDomainEventHandler<SalesDocumentIssuedEvent>, IDomainEventHandler<SalesDocumentChangedEvent>
{
    public Task HandleAsync(SalesDocumentIssuedEvent issued, CancellationToken cancellationToken) =>
        issued.Imported ? Task.CompletedTask : StampAsync(issued.DocumentId, cancellationToken);

    /// <summary>
    /// Runs for imported documents too, since the change event is not filtered.
    /// </summary>
    public Task HandleAsync(SalesDocumentChangedEvent changed, CancellationToken cancellationToken) =>
        StampAsync(changed.DocumentId, cancellationToken);

    private async Task StampAsync(Guid documentId, CancellationToken cancellationToken)
    {
        var document = db.Documents.Local.FirstOrDefault(d => d.Id == documentId);
        if (document is null)
        {
            return;
        }
        // Deduplicated so each product is requested once, even when several lines sell it.
        var productIds = document.Lines
            .Where(l => l.ProductId != Guid.Empty)
            .Select(l => l.ProductId)
            .Distinct()
            .ToList();
        if (productIds.Count > 0)
        {
            var products = await catalog.GetAsync(productIds, cancellationToken);
            foreach (var line in document.Lines)
            {
                var codes = products.GetValueOrDefault(line.ProductId)?.Codes;
                // A product missing from the catalogue or with empty codes leaves the line's
                // existing stamps untouched rather than clearing them.
                if (codes is not null && !codes.IsEmpty)
                {
                    line.StampCodes(codes.Gtu, codes.Cn, codes.Pkwiu, codes.Annex15);
                }
            }
        }
        // Runs after stamping, and also when no line has a product.
        await splitPayment.ApplyAsync(document, cancellationToken);
    }
}
