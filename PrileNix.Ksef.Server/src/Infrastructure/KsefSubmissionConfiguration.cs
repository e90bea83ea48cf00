/*
 * Maps KSeF submissions to the submissions table, allowing one submission per document. Enum
 * fields are stored as their names, the sent XML goes into a text column, and a row version guards
 * optimistic concurrency. Indexes back lookups by document number, by status together with next
 * attempt time, and by KSeF number.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using PrileNix.Ksef.Server.Domain;

namespace PrileNix.Ksef.Server.Infrastructure;

internal sealed class KsefSubmissionConfiguration : IEntityTypeConfiguration<KsefSubmission>
{
    public void Configure(EntityTypeBuilder<KsefSubmission> builder)
    {
        builder.ToTable("submissions");

        // One document is submitted once.
        builder.HasIndex(s => s.DocumentId).IsUnique();

        builder.Property(s => s.DocumentNumber).HasMaxLength(32);
        builder.HasIndex(s => s.DocumentNumber);

        // Enum values are stored as member names, so renaming a member changes what is written and
        // stops matching existing rows; every name must also fit the lengths set here.
        builder.Property(s => s.DocumentType).HasConversion<string>().HasMaxLength(24);
        builder.Property(s => s.Status).HasConversion<string>().HasMaxLength(16);
        builder.HasIndex(s => new { s.Status, s.NextAttemptAt });

        builder.Property(s => s.Message).HasMaxLength(1000);

        // The document exactly as it was sent.
        builder.Property(s => s.Xml).HasColumnType("text");
        builder.Property(s => s.XmlHash).HasMaxLength(64);

        builder.Property(s => s.SellerNip).HasMaxLength(16);
        builder.Property(s => s.SessionReference).HasMaxLength(64);
        builder.Property(s => s.InvoiceReference).HasMaxLength(64);
        builder.Property(s => s.KsefNumber).HasMaxLength(64);
        // Unique where it is set — two documents answered under the same KSeF number would
        // be the same invoice stored twice.
        builder.HasIndex(s => s.KsefNumber).IsUnique().HasFilter("\"KsefNumber\" IS NOT NULL");
        builder.Property(s => s.VerificationUrl).HasMaxLength(300);

        builder.Property(s => s.OfflineMode).HasConversion<string>().HasMaxLength(20);

        // IsFrozen is not mapped to any column.
        builder.Ignore(s => s.IsFrozen);

        builder.Property(s => s.Version).IsRowVersion();
    }
}
