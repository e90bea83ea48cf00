/*
 * Issues a direct sale by first awaiting the line rules check on the request and then having the
 * sale service issue the document. Only the document's id, number and net and gross totals are
 * returned to the caller.
 */
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Server.Application;

/// <summary>
/// Публичный вход прямой продажи: проверка правил → выпуск документа.
/// </summary>
internal sealed class DirectSales : PrileNix.Sales.Contracts.IDirectSales
{
    private readonly DirectSaleService service;
    private readonly SalesLineRules rules;

    public DirectSales(DirectSaleService service, SalesLineRules rules)
    {
        this.service = service;
        this.rules = rules;
    }

    public async Task<IssuedSalesDocument> IssueAsync(DirectSaleRequest request,
        DirectSaleOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        await rules.EnsureAllowedAsync(request, null, cancellationToken);

        // When no options are passed, AllowBelowStock falls back to false.
        var document = await service.IssueAsync(request,
            options?.AllowBelowStock ?? false, cancellationToken);

        // Copies the issued document into the contract result type.
        return new IssuedSalesDocument(document.Id, document.Number,
            document.NetTotal, document.GrossTotal);
    }
}
