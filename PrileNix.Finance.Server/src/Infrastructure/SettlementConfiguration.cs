/*
 * Maps settlements and their allocations. A check constraint keeps the settled amount between zero
 * and the total. Enums are stored by name so that the filtered indexes can compare them as text,
 * and computed remainders are left unmapped. Allocations belong to a settlement and are removed
 * with it, while a cash operation they reference cannot be deleted out from under them.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using PrileNix.Finance.Server.Domain;

namespace PrileNix.Finance.Server.Infrastructure;

/// <summary>Maps <see cref="Settlement"/> and its allocations.</summary>
internal sealed class SettlementConfiguration : IEntityTypeConfiguration<Settlement>
{
    /// <summary>Configures the entity model.</summary>
    public void Configure(EntityTypeBuilder<Settlement> builder)
    {
        builder.ToTable("settlements", t =>
            t.HasCheckConstraint("ck_settlements_settled", "\"SettledAmount\" >= 0 AND \"SettledAmount\" <= \"Amount\""));

        builder.Property(s => s.Kind).HasConversion<string>().HasMaxLength(16);
        // The unique index below compares Source against 'OrderPayment', so the stored text must
        // match the enum member name.
        builder.Property(s => s.Source).HasConversion<string>().HasMaxLength(16);
        builder.Property(s => s.Status).HasConversion<string>().HasMaxLength(24);
        builder.Property(s => s.Number).HasMaxLength(32);
        builder.Property(s => s.CustomerName).HasMaxLength(200);
        builder.Property(s => s.CustomerTaxId).HasMaxLength(32);
        builder.Property(s => s.Description).HasMaxLength(500);
        builder.Property(s => s.PaymentMethod).HasMaxLength(16);
        builder.Property(s => s.Amount).HasPrecision(18, 2);
        builder.Property(s => s.SettledAmount).HasPrecision(18, 2);
        builder.Ignore(s => s.Remaining);
        builder.Ignore(s => s.CurrencyRemaining);
        builder.Property(s => s.Currency).HasMaxLength(3);
        builder.Property(s => s.CurrencyAmount).HasPrecision(18, 2);
        builder.Property(s => s.CurrencySettled).HasPrecision(18, 2);
        // Eight decimal places keep rates such as 4.12345678 exact, unlike the two used for
        // amounts.
        builder.Property(s => s.ExchangeRate).HasPrecision(18, 8);
        // A source document yields at most one settlement, except for
        // order payments, which may yield several.
        _ = builder.HasIndex(s => s.SourceDocumentId)
            .IsUnique()
            .HasFilter("\"SourceDocumentId\" IS NOT NULL AND \"Source\" <> 'OrderPayment'");
        // Non-unique, so it also serves order payments that share a source document.
        _ = builder.HasIndex(s => new { s.Source, s.SourceDocumentId });
        builder.Property(s => s.ExternalReference).HasMaxLength(100);
        builder.Property(s => s.AdvanceInvoiceNumber).HasMaxLength(32);
        builder.Ignore(s => s.AdvanceInvoiceDeadline);
        builder.Ignore(s => s.NeedsAdvanceInvoice);
        // An external reference may occur once per source; settlements without one are not
        // constrained.
        _ = builder.HasIndex(s => new { s.Source, s.ExternalReference })
            .IsUnique()
            .HasFilter("\"ExternalReference\" IS NOT NULL");
        _ = builder.HasIndex(s => new { s.CustomerId, s.Status });
        _ = builder.HasIndex(s => s.DueDate);

        // Cascade removes a settlement's allocations when the settlement is deleted.
        _ = builder.HasMany(s => s.Allocations)
            .WithOne()
            .HasForeignKey(a => a.SettlementId)
            .OnDelete(DeleteBehavior.Cascade);
        // EF Core reads and writes the collection through its backing field instead of through the
        // property.
        builder.Navigation(s => s.Allocations)
            .UsePropertyAccessMode(PropertyAccessMode.Field);
    }
}

/// <summary>Maps <see cref="Allocation"/>.</summary>
internal sealed class AllocationConfiguration : IEntityTypeConfiguration<Allocation>
{
    /// <summary>Configures the entity model.</summary>
    public void Configure(EntityTypeBuilder<Allocation> builder)
    {
        builder.ToTable("allocations");
        builder.Property(a => a.Amount).HasPrecision(18, 2);
        builder.Property(a => a.CurrencyAmount).HasPrecision(18, 2);
        builder.Property(a => a.PaidAmount).HasPrecision(18, 2);
        builder.Ignore(a => a.Used);
        builder.Property(a => a.CounterpartNumber).HasMaxLength(48);
        _ = builder.HasIndex(a => a.Group);
        _ = builder.HasIndex(a => a.OperationId);
        // Restrict blocks deleting a cash operation that allocations still point to.
        _ = builder.HasOne<CashOperation>()
            .WithMany()
            .HasForeignKey(a => a.OperationId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
