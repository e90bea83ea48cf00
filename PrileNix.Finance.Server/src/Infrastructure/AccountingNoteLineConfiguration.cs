/*
 * Maps AccountingNoteLine to the note_lines table; its NoteId link and cascade delete are
 * configured from the note side.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using PrileNix.Finance.Server.Domain;

namespace PrileNix.Finance.Server.Infrastructure;

/// <summary>
/// Mecmua kalem tablo eşlemesi — <c>note_lines</c> (XAF <c>InvNoteItem</c> ← <c>xpoInvNoteItem</c>).
/// </summary>
internal sealed class AccountingNoteLineConfiguration : IEntityTypeConfiguration<AccountingNoteLine>
{
    public void Configure(EntityTypeBuilder<AccountingNoteLine> builder)
    {
        builder.ToTable("note_lines");

        builder.Property(l => l.Description).HasMaxLength(500);
        // Stores two decimal places, the same precision as the note's Total.
        builder.Property(l => l.Amount).HasPrecision(18, 2);
    }
}
