using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using PrileNix.Fiscal.Server.Domain;

namespace PrileNix.Fiscal.Server.Infrastructure;

/// <summary>Konfiguracja EF (wzorzec FluentAPI <c>IEntityTypeConfiguration&lt;T&gt;</c>) dla
/// <see cref="FiscalPrinter"/>.</summary>
internal sealed class FiscalPrinterConfiguration : IEntityTypeConfiguration<FiscalPrinter>
{
    public void Configure(EntityTypeBuilder<FiscalPrinter> builder)
    {
        builder.ToTable("printers");
        builder.Property(p => p.Code).HasMaxLength(16);
        builder.Property(p => p.Name).HasMaxLength(100);
        builder.Property(p => p.Driver).HasMaxLength(32);
        builder.Property(p => p.Host).HasMaxLength(255);
        // Rows inserted without letters get an empty JSON object rather than null.
        builder.Property(p => p.VatLetters).HasColumnType("jsonb").HasDefaultValueSql("'{}'::jsonb");
        builder.Property(p => p.UniqueNumber).HasMaxLength(32);
        // Unikalny kod drukarki i co najwyżej jedna domyślna na punkt sprzedaży (partial unique
        // przy IsDefault pozwala wielu nie-domyślnym współistnieć).
        builder.HasIndex(p => p.Code).IsUnique();
        // The filter quotes the column name because PostgreSQL folds unquoted identifiers to lower
        // case and would not find "IsDefault".
        builder.HasIndex(p => p.PointOfSaleId).IsUnique().HasFilter("\"IsDefault\"");
    }
}
