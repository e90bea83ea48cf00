/*
 * Maps warehouses to the warehouses table, caps the length of each text column and keeps warehouse
 * codes unique.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using PrileNix.Inventory.Server.Domain;

namespace PrileNix.Inventory.Server.Infrastructure;

/// <summary>
/// EF konfigurace skladů.
/// </summary>
internal sealed class WarehouseConfiguration : IEntityTypeConfiguration<Warehouse>
{
    public void Configure(EntityTypeBuilder<Warehouse> builder)
    {
        builder.ToTable("warehouses");
        builder.Property(w => w.Code).HasMaxLength(16);
        builder.Property(w => w.Name).HasMaxLength(200);
        builder.Property(w => w.Street).HasMaxLength(200);
        builder.Property(w => w.PostalCode).HasMaxLength(16);
        builder.Property(w => w.City).HasMaxLength(100);
        builder.Property(w => w.Country).HasMaxLength(100);
        // With true as the sentinel, EF leaves a true value to the database default and still
        // writes an explicit false, which the usual false sentinel of a bool would drop.
        builder.Property(w => w.UseCompanyAddress)
            .HasDefaultValue(true)
            .HasSentinel(true);
        builder.HasIndex(w => w.Code).IsUnique();
    }
}
