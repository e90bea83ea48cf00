/*
 * Maps cost documents and their cost lines to the cost_documents and cost_lines tables for Entity
 * Framework Core. It sets string lengths, decimal precision, enum-as-text storage and indexes, and
 * a row-version concurrency token. Each document owns its lines through a DocumentId foreign key,
 * and deleting a document deletes its lines.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using PrileNix.Finance.Server.Domain;

namespace PrileNix.Finance.Server.Infrastructure;

internal sealed class CostDocumentConfiguration : IEntityTypeConfiguration<CostDocument>
{
    public void Configure(EntityTypeBuilder<CostDocument> builder)
    {
        builder.ToTable("cost_documents");
        builder.Property(d => d.Number).HasMaxLength(32);
        // A unique index means saving a second document with the same Number fails in the
        // database.
        builder.HasIndex(d => d.Number).IsUnique();

        builder.Property(d => d.SupplierName).HasMaxLength(200);
        builder.Property(d => d.SupplierTaxId).HasMaxLength(32);
        builder.Property(d => d.SupplierNumber).HasMaxLength(64);
        builder.HasIndex(d => new { d.SupplierId, d.SupplierNumber });

        builder.Property(d => d.PaymentMethod).HasMaxLength(16);
        builder.Property(d => d.Description).HasMaxLength(1000);
        builder.Property(d => d.PointOfSaleName).HasMaxLength(200);
        builder.Property(d => d.CategoryName).HasMaxLength(100);

        builder.Property(d => d.KsefNumber).HasMaxLength(64);
        // Proof is stored as the enum member's name, so renaming a member would stop existing rows
        // from reading back.
        builder.Property(d => d.Proof).HasConversion<string>().HasMaxLength(16);
        // The filter limits uniqueness to rows that have a KsefNumber, so any number of documents
        // without one can coexist.
        builder.HasIndex(d => d.KsefNumber).IsUnique().HasFilter("\"KsefNumber\" IS NOT NULL");

        builder.Property(d => d.Source).HasMaxLength(32);
        builder.Property(d => d.SourceNumber).HasMaxLength(64);
        builder.Property(d => d.CreatedBy).HasMaxLength(256);

        // Properties are named by string here, so a misspelled name fails only when the model is
        // built, not at compile time.
        foreach (var column in new[] { "NetTotal", "VatTotal", "GrossTotal", "DeductibleVat", "CostAmount" })
            builder.Property(column).HasPrecision(18, 2);

        builder.HasIndex(d => d.VatPeriod);
        builder.HasIndex(d => d.IssueDate);
        // Updates carry the version read earlier, so saving a document that changed since it was
        // loaded fails instead of overwriting.
        builder.Property(d => d.Version).IsRowVersion();

        builder.HasMany(d => d.Lines).WithOne().HasForeignKey(l => l.DocumentId).OnDelete(DeleteBehavior.Cascade);
        // EF reads and writes Lines through the backing field rather than the property.
        builder.Navigation(d => d.Lines).UsePropertyAccessMode(PropertyAccessMode.Field);
    }
}

internal sealed class CostLineConfiguration : IEntityTypeConfiguration<CostLine>
{
    public void Configure(EntityTypeBuilder<CostLine> builder)
    {
        builder.ToTable("cost_lines");
        builder.Property(l => l.VatCode).HasMaxLength(8);
        builder.Property(l => l.VatRate).HasPrecision(5, 2);
        builder.Property(l => l.Net).HasPrecision(18, 2);
        builder.Property(l => l.Vat).HasPrecision(18, 2);
        builder.Property(l => l.DeductibleVat).HasPrecision(18, 2);
        // Deduction is stored as its enum name, so stored values follow member names.
        builder.Property(l => l.Deduction).HasConversion<string>().HasMaxLength(8);
        // Gross has no column and is not stored.
        builder.Ignore(l => l.Gross);
    }
}
