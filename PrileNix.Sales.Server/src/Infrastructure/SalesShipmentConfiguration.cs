/*
 * Maps sales shipments to the order_shipments table and caps the movement number at 32 characters,
 * leaving all other columns to Entity Framework Core conventions.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using PrileNix.Sales.Server.Domain;

namespace PrileNix.Sales.Server.Infrastructure;

internal sealed class SalesShipmentConfiguration : IEntityTypeConfiguration<SalesShipment> {
    public void Configure(EntityTypeBuilder<SalesShipment> builder) {
        builder.ToTable("order_shipments");
        builder.Property(s => s.MovementNumber).HasMaxLength(32);
    }
}
