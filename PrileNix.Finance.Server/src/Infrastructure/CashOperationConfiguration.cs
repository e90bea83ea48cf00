/*
 * Maps cash operations to the operations table, where the database itself requires a positive
 * amount and an allocated part that never exceeds it. Enums are stored by name, derived values
 * stay unmapped, and each operation must point to an existing cash report.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using PrileNix.Finance.Server.Domain;

namespace PrileNix.Finance.Server.Infrastructure;

/// <summary>Maps <see cref="CashOperation"/>.</summary>
internal sealed class CashOperationConfiguration : IEntityTypeConfiguration<CashOperation>
{
    /// <summary>Configures the entity model.</summary>
    public void Configure(EntityTypeBuilder<CashOperation> builder)
    {
        builder.ToTable("operations", t =>
        {
            t.HasCheckConstraint("ck_operations_amount", "\"Amount\" > 0");
            // With Amount 100.00, AllocatedAmount may range from 0 to 100.00; saving 100.01 is
            // rejected by the database, not by code.
            t.HasCheckConstraint("ck_operations_allocated", "\"AllocatedAmount\" >= 0 AND \"AllocatedAmount\" <= \"Amount\"");
        });
        builder.Property(o => o.Number).HasMaxLength(48);
        builder.Property(o => o.CounterpartyAccount).HasMaxLength(34);
        builder.Property(o => o.AccountCheckRequestId).HasMaxLength(64);
        builder.Property(o => o.RegisterCode).HasMaxLength(10);
        builder.Property(o => o.RegisterType).HasConversion<string>().HasMaxLength(8);
        builder.Property(o => o.Direction).HasConversion<string>().HasMaxLength(8);
        builder.Property(o => o.Amount).HasPrecision(18, 2);
        builder.Property(o => o.AllocatedAmount).HasPrecision(18, 2);
        builder.Property(o => o.CustomerName).HasMaxLength(200);
        builder.Property(o => o.Description).HasMaxLength(500);
        // Derived in the domain type, so it has no column and cannot appear in database-side query
        // filters.
        builder.Ignore(o => o.Unallocated);
        builder.Ignore(o => o.SettlesKind);
        _ = builder.HasIndex(o => new { o.RegisterId, o.Date });
        _ = builder.HasIndex(o => o.ReportId);
        _ = builder.HasIndex(o => o.CustomerId);
        // Restrict means a cash report cannot be deleted while any operation still references it.
        _ = builder.HasOne<CashReport>()
            .WithMany()
            .HasForeignKey(o => o.ReportId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
