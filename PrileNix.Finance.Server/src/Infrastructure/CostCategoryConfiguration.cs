/*
 * Maps the cost category catalog, keeping codes unique and storing the default deduction enum by
 * its name.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using PrileNix.Finance.Server.Domain;

namespace PrileNix.Finance.Server.Infrastructure;

/// <summary>Maps <see cref="CostCategory"/>.</summary>
internal sealed class CostCategoryConfiguration : IEntityTypeConfiguration<CostCategory>
{
    /// <summary>Configures the entity model.</summary>
    public void Configure(EntityTypeBuilder<CostCategory> builder)
    {
        builder.ToTable("cost_categories");
        builder.Property(c => c.Code).HasMaxLength(16);
        builder.HasIndex(c => c.Code).IsUnique();
        builder.Property(c => c.Name).HasMaxLength(100);
        // Stored as the member name, so any member name over 8 characters would not fit the
        // column.
        builder.Property(c => c.DefaultDeduction).HasConversion<string>().HasMaxLength(8);
    }
}
