/*
 * Maps the job entity to the jobs table: enums as strings, bounded text, two-decimal amounts,
 * lines as jsonb, and four indexes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using PrileNix.Fiscal.Server.Domain;

namespace PrileNix.Fiscal.Server.Infrastructure;

/// <summary>Konfiguracja EF dla <see cref="FiscalJob"/>.</summary>
internal sealed class FiscalJobConfiguration : IEntityTypeConfiguration<FiscalJob>
{
    public void Configure(EntityTypeBuilder<FiscalJob> builder)
    {
        builder.ToTable("jobs");
        // Kind and Status are stored by enum name, so renaming a member leaves existing rows
        // unreadable; 16 characters must fit the longest name.
        builder.Property(j => j.Kind).HasConversion<string>().HasMaxLength(16);
        builder.Property(j => j.Status).HasConversion<string>().HasMaxLength(16);
        builder.Property(j => j.DocumentNumber).HasMaxLength(64);
        builder.Property(j => j.FiscalNumber).HasMaxLength(32);
        builder.Property(j => j.PrinterUniqueNumber).HasMaxLength(32);
        builder.Property(j => j.Amount).HasPrecision(18, 2);
        builder.Property(j => j.LastError).HasMaxLength(500);
        builder.Property(j => j.CreatedBy).HasMaxLength(256);
        builder.Property(j => j.PaymentMethod).HasMaxLength(32);
        builder.Property(j => j.Lines).HasColumnType("jsonb");
        // Indeksy po zamówieniu/dokumencie z filtrem, bo nie każde zlecenie ma zamówienie/dokument.
        builder.HasIndex(j => j.OrderId).HasFilter("\"OrderId\" IS NOT NULL");
        // Each document gets at most one job per Kind, so a second insert with the same pair
        // fails; jobs without a document are unrestricted.
        builder.HasIndex(j => new { j.DocumentId, j.Kind }).HasFilter("\"DocumentId\" IS NOT NULL").IsUnique();
        // Column order lets this index serve filters on PrinterId alone or PrinterId with a
        // CreatedAt range.
        builder.HasIndex(j => new { j.PrinterId, j.CreatedAt });
        builder.HasIndex(j => j.Status);
    }
}
