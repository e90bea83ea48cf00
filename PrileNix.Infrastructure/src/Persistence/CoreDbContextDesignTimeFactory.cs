using Microsoft.EntityFrameworkCore.Design;
using PrileNix.Contracts.Server;

namespace PrileNix.Infrastructure.Persistence;

/// <summary>Builds the core context for the design-time tools.</summary>
public sealed class CoreDbContextDesignTimeFactory : IDesignTimeDbContextFactory<CoreDbContext>
{
    /// <summary>
    /// Design-time tools run without a host or request, so the context gets a DesignTimeDbSession.
    /// </summary>
    public CoreDbContext CreateDbContext(string[] args) => new(new DesignTimeDbSession());
}
