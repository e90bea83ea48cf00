/*
 * Supplies the count for the sales documents menu entry: KSeF submissions whose status is Pending,
 * Failed or TotalFailure, counted in one query without change tracking. Submissions in any other
 * status are not counted. The badge is tied to the sales/documents link and the ksef.send
 * permission.
 */
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;
using PrileNix.Contracts.Server;
using PrileNix.Ksef.Contracts;
using PrileNix.Ksef.Server.Domain;
using PrileNix.Ksef.Server.Infrastructure;

namespace PrileNix.Ksef.Server.Application;

/// <summary>
/// Liczba dokumentów sprzedaży czekających na wysyłkę do KSeF (przygotowanie, błąd wysyłki, ponowienie).
/// </summary>
internal sealed class KsefSalesMenuBadge(KsefDbContext db) : IMenuBadgeSource
{
    public string Href => "sales/documents";

    public string Permission => "ksef.send";

    public Task<int> CountAsync(ClaimsPrincipal user, CancellationToken cancellationToken)
        => db.Submissions.AsNoTracking().CountAsync(s => s.Status == KsefSubmissionStatus.Pending
            || s.Status == KsefSubmissionStatus.Failed || s.Status == KsefSubmissionStatus.TotalFailure, cancellationToken);
}
