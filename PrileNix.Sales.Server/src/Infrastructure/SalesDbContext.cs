/*
 * Exposes the sales entities as EF Core sets on a context built over the injected database
 * session. Each set property calls Set<T>() on access instead of holding a field.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Sales.Server.Domain;

namespace PrileNix.Sales.Server.Infrastructure;

public sealed class SalesDbContext(IDbSession session) : PluginDbContext(session)
{
    /// <summary>
    /// Overrides the base schema name with the fixed value "sales" for the sales entities.
    /// </summary>
    public override string Schema => "sales";

    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<CustomerGroup> CustomerGroups => Set<CustomerGroup>();
    public DbSet<SalesOrder> Orders => Set<SalesOrder>();
    public DbSet<ShortageReason> ShortageReasons => Set<ShortageReason>();
    public DbSet<SalesDocument> Documents => Set<SalesDocument>();
    public DbSet<PointOfSale> PointsOfSale => Set<PointOfSale>();
    public DbSet<PortalAccount> PortalAccounts => Set<PortalAccount>();
    public DbSet<SalesDocumentDraft> Drafts => Set<SalesDocumentDraft>();
    public DbSet<PortalLoginToken> PortalLoginTokens => Set<PortalLoginToken>();
    public DbSet<PortalChallenge> PortalChallenges => Set<PortalChallenge>();
    public DbSet<SalesPayment> Payments => Set<SalesPayment>();
}
