/*
 * Maps cash reports with a row version for optimistic concurrency, and with indexes that keep
 * report ordinals unique per register and allow at most one open report per register.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using PrileNix.Finance.Server.Domain;

namespace PrileNix.Finance.Server.Infrastructure;

/// <summary>Maps <see cref="CashReport"/>.</summary>
internal sealed class CashReportConfiguration : IEntityTypeConfiguration<CashReport>
{
    /// <summary>Configures the entity model.</summary>
    public void Configure(EntityTypeBuilder<CashReport> builder)
    {
        builder.ToTable("cash_reports");
        builder.Property(r => r.Number).HasMaxLength(24);
        builder.Property(r => r.Status).HasConversion<string>().HasMaxLength(8);
        builder.Property(r => r.OpeningBalance).HasPrecision(18, 2);
        builder.Property(r => r.Income).HasPrecision(18, 2);
        builder.Property(r => r.Expense).HasPrecision(18, 2);
        builder.Property(r => r.RowVersion).IsRowVersion();
        builder.Ignore(r => r.ClosingBalance);
        _ = builder.HasIndex(r => new { r.RegisterId, r.Ordinal }).IsUnique();
        // The filter matches the enum name stored by the Status conversion, so renaming that
        // member breaks it; inserting a second Open report for the same register fails.
        _ = builder.HasIndex(r => r.RegisterId)
            .IsUnique()
            .HasFilter("\"Status\" = 'Open'")
            .HasDatabaseName("ix_cash_reports_one_open");
        // Restrict blocks deleting a register that still has reports.
        _ = builder.HasOne<Register>()
            .WithMany()
            .HasForeignKey(r => r.RegisterId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
