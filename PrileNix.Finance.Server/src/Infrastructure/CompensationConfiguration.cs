using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using PrileNix.Finance.Server.Domain;

namespace PrileNix.Finance.Server.Infrastructure;

/// <summary>
/// Mahsup tablo eşlemesi — <c>compensations</c> (XAF <c>Matching</c> ← <c>xpoMatching</c>).
/// Toplam satırlardaki kaynak alacak+borç toplamından DEPOLANIR (xaf Save formülü) — altyapı
/// sınıflandırmaya bağımlı olmaz; Recalculate toplamları yeniden yazar.
/// Concurrency: xmin (RowVer ile uyumlu).
/// </summary>
internal sealed class CompensationConfiguration : IEntityTypeConfiguration<Compensation>
{
    public void Configure(EntityTypeBuilder<Compensation> builder)
    {
        builder.ToTable("compensations");

        builder.Property(c => c.Number).HasMaxLength(32);
        builder.HasIndex(c => c.Number).IsUnique(); // _MHS{date:yyyyMMdd}-XXXX → NumberConflictException

        builder.Property(c => c.CustomerName).HasMaxLength(200);
        builder.Property(c => c.CustomerTaxId).HasMaxLength(32);
        builder.Property(c => c.CustomerAddress).HasMaxLength(500);
        // Total is stored rather than derived, so it changes only when it is written again.
        builder.Property(c => c.Total).HasPrecision(18, 2);
        // Status is stored by enum member name; names over 16 characters will not fit.
        builder.Property(c => c.Status).HasConversion<string>().HasMaxLength(16);
        builder.Property(c => c.CreatedBy).HasMaxLength(256);
        builder.Property(c => c.WithdrawnBy).HasMaxLength(256);

        builder.HasIndex(c => c.CustomerId);
        builder.HasIndex(c => c.Date);

        // A stale Version on update throws DbUpdateConcurrencyException.
        builder.Property(c => c.Version).IsRowVersion();

        // Deleting a compensation deletes its lines.
        builder.HasMany(c => c.Lines).WithOne().HasForeignKey(l => l.CompensationId).OnDelete(DeleteBehavior.Cascade);
        // EF fills the backing field, not the Lines property.
        builder.Navigation(c => c.Lines).UsePropertyAccessMode(PropertyAccessMode.Field);
    }
}
