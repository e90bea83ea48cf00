using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using PrileNix.Finance.Server.Domain;

namespace PrileNix.Finance.Server.Infrastructure;

/// <summary>
/// Mahsup kalem tablo eşlemesi — <c>compensation_lines</c> (XAF <c>MatchingItem</c> ← <c>xpoMatchingItem</c>).
/// Kalem id'leri jenerik: Receivable grubunda verilen kayıt, Payable grubunda alınan kayıttır.
/// ReceivableRemaining/PayableRemaining: her iki tarafta da girilen miktar (o tarafın tarih+ödeme-tipi
/// toplamından kota + fallback; Match.doc 3.8.5.10).
/// </summary>
internal sealed class CompensationLineConfiguration : IEntityTypeConfiguration<CompensationLine>
{
    public void Configure(EntityTypeBuilder<CompensationLine> builder)
    {
        builder.ToTable("compensation_lines");

        // A length of 32 matches notes.Number and compensations.Number.
        builder.Property(l => l.ReceivableNumber).HasMaxLength(32);
        builder.Property(l => l.PayableNumber).HasMaxLength(32);
        builder.Property(l => l.Amount).HasPrecision(18, 2);
        // Both remaining amounts use the same two-decimal scale as Amount, so comparisons with it
        // need no rounding.
        builder.Property(l => l.ReceivableRemaining).HasPrecision(18, 2);
        builder.Property(l => l.PayableRemaining).HasPrecision(18, 2);

        builder.HasIndex(l => l.Group);
        // These indexes find the compensation lines that reference a given receivable or payable
        // record.
        builder.HasIndex(l => l.ReceivableId);
        builder.HasIndex(l => l.PayableId);
    }
}
