using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using PrileNix.Contracts.Server;
using PrileNix.Ksef.Server.Domain;

namespace PrileNix.Ksef.Server.Infrastructure;

/// <summary>
/// The KSeF plugin's own database context — its tables live in the "ksef" schema and
/// nowhere else.
/// </summary>
public sealed class KsefDbContext : PluginDbContext
{
    public KsefDbContext(IDbSession session) : base(session)
    {
    }

    /// <summary>
    /// Every set below is mapped into this schema.
    /// </summary>
    public override string Schema => "ksef";

    public DbSet<KsefSubmission> Submissions => Set<KsefSubmission>();

    public DbSet<KsefPurchase> Purchases => Set<KsefPurchase>();

    public DbSet<KsefPurchaseRule> PurchaseRules => Set<KsefPurchaseRule>();

    public DbSet<KsefSale> Sales => Set<KsefSale>();

    public DbSet<KsefSaleProductRule> SaleProductRules => Set<KsefSaleProductRule>();

    public DbSet<KsefState> States => Set<KsefState>();

    public DbSet<KsefCredential> Credentials => Set<KsefCredential>();
}

/// <summary>Used by the EF tooling at design time, before a session exists.</summary>
public sealed class KsefDbContextDesignTimeFactory : IDesignTimeDbContextFactory<KsefDbContext>
{
    /// <summary>
    /// Only EF tools such as migrations use this. At run time the context gets its IDbSession
    /// through the constructor.
    /// </summary>
    public KsefDbContext CreateDbContext(string[] args)
        => new(new DesignTimeDbSession());
}
