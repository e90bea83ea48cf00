/*
 * Maps stock levels to the stock_levels table, with a database check that keeps reservations from
 * going negative and a row version used as an optimistic concurrency token.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using PrileNix.Inventory.Server.Domain;

namespace PrileNix.Inventory.Server.Infrastructure;

/// <summary>
/// EF konfigurace stavů zásob — kontrola nezáporné rezervace a optimistický zámek.
/// </summary>
internal sealed class StockLevelConfiguration : IEntityTypeConfiguration<StockLevel>
{
    public void Configure(EntityTypeBuilder<StockLevel> builder)
    {
        builder.ToTable("stock_levels", t => t.HasCheckConstraint("ck_stock_levels_reserved", "\"Reserved\" >= 0"));
        // At most one level row per warehouse and product pair.
        builder.HasIndex(l => new { l.WarehouseId, l.ProductId }).IsUnique();
        builder.HasIndex(l => l.ProductId);
        builder.Property(l => l.RowVersion).IsRowVersion();
        // Available gets no column.
        builder.Ignore(l => l.Available);
        // Deleting a warehouse that still has level rows is refused, not cascaded.
        builder.HasOne<Warehouse>().WithMany().HasForeignKey(l => l.WarehouseId).OnDelete(DeleteBehavior.Restrict);
    }
}
