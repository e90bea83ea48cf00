using Microsoft.EntityFrameworkCore.Design;
using PrileNix.Contracts.Server;

namespace PrileNix.Sales.Server.Infrastructure;

/// <summary>
/// Builds the sales context for the dotnet ef tools (migrations), with a DesignTimeDbSession in place of
/// the runtime session.
/// </summary>
public sealed class SalesDbContextDesignTimeFactory : IDesignTimeDbContextFactory<SalesDbContext>
{
    public SalesDbContext CreateDbContext(string[] args) => new(new DesignTimeDbSession());
}
