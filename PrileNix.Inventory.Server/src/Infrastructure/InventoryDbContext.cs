using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using PrileNix.Contracts.Server;
using PrileNix.Inventory.Server.Domain;

namespace PrileNix.Inventory.Server.Infrastructure;

/// <summary>
/// DbContext pluginu Sklady a pohyby. Plugin má vlastní databázové schéma (<see cref="Schema"/>).
/// Obsahuje jen entity pluginu.
/// </summary>
public sealed class InventoryDbContext : PluginDbContext
{
    public InventoryDbContext(IDbSession session) : base(session)
    {
    }

    /// <summary>
    /// Every table of this context lives in this schema. Changing the name moves all of them and
    /// needs a migration.
    /// </summary>
    public override string Schema => "inventory";

    public DbSet<Warehouse> Warehouses => Set<Warehouse>();

    public DbSet<StockLevel> StockLevels => Set<StockLevel>();

    public DbSet<StockMovement> StockMovements => Set<StockMovement>();

    public DbSet<StockReservation> StockReservations => Set<StockReservation>();

    /// <summary>Důvody skladových pohybů.</summary>
    public DbSet<MovementReason> MovementReasons => Set<MovementReason>();

    /// <summary>Fotografie k pohybům.</summary>
    public DbSet<MovementPhoto> MovementPhotos => Set<MovementPhoto>();

    /// <summary>Inventarizace skladu — tabulky v pluginovém schématu <c>inventory</c>.</summary>
    public DbSet<Stocktaking> Stocktakings => Set<Stocktaking>();

    public DbSet<StocktakingLine> StocktakingLines => Set<StocktakingLine>();
}

/// <summary>
/// Továrna kontextu pro nástroj <c>dotnet ef</c>.
/// </summary>
public sealed class InventoryDbContextDesignTimeFactory : IDesignTimeDbContextFactory<InventoryDbContext>
{
    /// <summary>
    /// Lets the dotnet ef tools build the context at design time without the application's
    /// IDbSession wiring.
    /// </summary>
    public InventoryDbContext CreateDbContext(string[] args) => new(new DesignTimeDbSession());
}
