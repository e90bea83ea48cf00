using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Fiscal.Server.Domain;

namespace PrileNix.Fiscal.Server.Infrastructure;

/// <summary>Kontekst pluginu fiskalnego — wszystkie tabele w schemacie <see cref="Schema">
/// <c>fiscal</c></see> (<see cref="FiscalPrinter">Domain.FiscalPrinter</see>/<see cref="FiscalJob"/>).</summary>
public sealed class FiscalDbContext(IDbSession session) : PluginDbContext(session)
{
    /// <inheritdoc/>
    public override string Schema => "fiscal";

    /// <summary>
    /// EF Core caches the set, so each read returns the same instance, and no setter is needed.
    /// </summary>
    public DbSet<FiscalPrinter> Printers => Set<FiscalPrinter>();

    public DbSet<FiscalJob> Jobs => Set<FiscalJob>();
}

/// <summary>Fabryka czasu projektowania — <see cref="DesignTimeDbSession"/>, migracje bez hosta.</summary>
public sealed class FiscalDbContextDesignTimeFactory
    : Microsoft.EntityFrameworkCore.Design.IDesignTimeDbContextFactory<FiscalDbContext>
{
    /// <summary>
    /// The EF tool arguments are ignored; only the design-time session configures the context.
    /// </summary>
    public FiscalDbContext CreateDbContext(string[] args) =>
        new(new DesignTimeDbSession());
}
