using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using PrileNix.Catalog.Server.Domain;
using PrileNix.Contracts.Server;

namespace PrileNix.Catalog.Server.Infrastructure;

/// <summary>
/// DbContext of the catalogue plugin, in its own schema (<see cref="Schema"/>): products, their
/// barcodes and images, and the category tree with the product links.
/// </summary>
public sealed class CatalogDbContext(IDbSession session) : PluginDbContext(session)
{
    /// <summary>
    /// Raw SQL here and in Sales reads <c>catalog.categories</c>, <c>catalog.product_categories</c>
    /// and <c>catalog.product_barcodes</c>, so the name and the table names stay as they are.
    /// </summary>
    public override string Schema => "catalog";

    public DbSet<Product> Products => Set<Product>();

    public DbSet<Category> Categories => Set<Category>();

    public DbSet<ProductCategory> ProductCategories => Set<ProductCategory>();

    public DbSet<ProductBarcode> Barcodes => Set<ProductBarcode>();

    public DbSet<ProductImage> Images => Set<ProductImage>();
}

/// <summary>
/// Factory for the <c>dotnet ef</c> tool.
/// </summary>
public sealed class CatalogDbContextDesignTimeFactory : IDesignTimeDbContextFactory<CatalogDbContext>
{
    public CatalogDbContext CreateDbContext(string[] args) => new(new DesignTimeDbSession());
}
