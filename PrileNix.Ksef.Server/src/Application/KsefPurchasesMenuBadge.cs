/*
 * Supplies the count for the KSeF purchases menu entry: the number of purchase records whose
 * status is New. The count comes from one query without change tracking, and the entry is tied to
 * the ksef/purchases link and the ksef.import permission.
 */
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;
using PrileNix.Contracts.Server;
using PrileNix.Ksef.Contracts;
using PrileNix.Ksef.Server.Domain;
using PrileNix.Ksef.Server.Infrastructure;

namespace PrileNix.Ksef.Server.Application;

/// <summary>
/// Ikona menu „Faktury zakupu KSeF" niesie liczbę nowych faktur zakupu.
/// </summary>
internal sealed class KsefPurchasesMenuBadge(KsefDbContext db) : IMenuBadgeSource
{
    public string Href => "ksef/purchases";

    public string Permission => "ksef.import";

    public Task<int> CountAsync(ClaimsPrincipal user, CancellationToken cancellationToken)
        => db.Purchases.AsNoTracking().CountAsync(p => p.Status == KsefPurchaseStatus.New, cancellationToken);
}
