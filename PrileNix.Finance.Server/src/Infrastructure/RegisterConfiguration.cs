/*
 * Maps cash registers with a unique code and an optional link to a point of sale.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using PrileNix.Finance.Server.Domain;

namespace PrileNix.Finance.Server.Infrastructure;

/// <summary>Maps <see cref="Register"/>.</summary>
internal sealed class RegisterConfiguration : IEntityTypeConfiguration<Register>
{
    /// <summary>Configures the entity model.</summary>
    public void Configure(EntityTypeBuilder<Register> builder)
    {
        builder.ToTable("registers");
        builder.Property(r => r.Code).HasMaxLength(10);
        builder.Property(r => r.Name).HasMaxLength(100);
        builder.Property(r => r.Type).HasConversion<string>().HasMaxLength(8);
        builder.Property(r => r.BankAccountNumber).HasMaxLength(64);
        _ = builder.HasIndex(r => r.Code).IsUnique();
        // The filter lets any number of registers have no point of sale, while each non-null point
        // of sale belongs to at most one register.
        _ = builder.HasIndex(r => r.PointOfSaleId)
            .IsUnique()
            .HasFilter("\"PointOfSaleId\" IS NOT NULL");
    }
}
