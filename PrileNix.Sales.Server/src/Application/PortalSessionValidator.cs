using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

/// <summary>
/// <see cref="ICustomerSessionValidator"/> implementation that answers
/// “is this portal token still live?” by reading the portal account’s record.
/// </summary>
internal sealed class PortalSessionValidator : ICustomerSessionValidator
{
    private readonly SalesDbContext _db;

    public PortalSessionValidator(SalesDbContext db) => _db = db;

    /// <inheritdoc/>
    public async Task<bool> IsValidAsync(Guid accountId, string stamp, CancellationToken cancellationToken)
    {
        // Reads only the two fields checked, without tracking. Yields null when no account has
        // this id and throws if several do; the stamp comparison below is exact and
        // case-sensitive.
        var account = await _db.PortalAccounts.AsNoTracking()
            .Where(a => a.Id == accountId)
            .Select(a => new { a.IsActive, a.SecurityStamp })
            .SingleOrDefaultAsync(cancellationToken);

        // Missing / disabled / stamp changed after a credential change ⇒ not valid.
        return account is not null && account.IsActive && account.SecurityStamp == stamp;
    }
}
