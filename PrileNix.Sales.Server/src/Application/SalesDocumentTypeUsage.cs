using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using PrileNix.Contracts.Server;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Domain;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

// Sales' implementation of the Contracts.Server usage port: it inspects the
// Sales drafts and orders and reports document types that are still referenced.
internal sealed class SalesDocumentTypeUsage : IDocumentTypeUsage
{
    private readonly SalesDbContext db;
    private readonly IStringLocalizer localizer;

    public SalesDocumentTypeUsage(SalesDbContext db, IStringLocalizer localizer)
    {
        this.db = db;
        this.localizer = localizer;
    }

    /// <summary>
    /// Unknown type names fall through the switch and return an empty list, meaning nothing blocks
    /// removal.
    /// </summary>
    public async Task<IReadOnlyList<string>> BlockersAsync(string documentType, CancellationToken cancellationToken = default)
    {
        var result = new List<string>();
        switch (documentType)
        {
            case "sales.receipt":
                {
                    // Only drafts block "sales.receipt"; orders are not checked here.
                    var drafts = await db.Drafts.CountAsync(d => d.Type == SalesDocumentType.Receipt, cancellationToken);
                    if (drafts > 0)
                    {
                        // The count fills the localized message's format argument.
                        result.Add(localizer["Sales.TypeUsage.Drafts", drafts].Value);
                    }
                    break;
                }
            case "sales.order":
                {
                    // Orders are counted by status alone, not by type; any order that is open,
                    // confirmed or partly shipped blocks removal of "sales.order".
                    var orders = await db.Orders.CountAsync(o => o.Status == SalesOrderStatus.Draft || o.Status == SalesOrderStatus.Confirmed || o.Status == SalesOrderStatus.PartiallyShipped, cancellationToken);
                    if (orders > 0)
                    {
                        result.Add(localizer["Sales.TypeUsage.Orders", orders].Value);
                    }
                    break;
                }
        }
        return result;
    }
}
