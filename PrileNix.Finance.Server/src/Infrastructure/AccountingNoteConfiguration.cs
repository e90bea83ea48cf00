/*
 * Maps the AccountingNote entity to the notes table with EF Core, setting column lengths, money
 * precision, indexes, a positive-total check, optimistic concurrency and the one-to-many link to
 * its lines.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using PrileNix.Finance.Server.Domain;

namespace PrileNix.Finance.Server.Infrastructure;

/// <summary>
/// Mecmua tablo eşlemesi — <c>notes</c> (XAF <c>InvNote</c> ← <c>xpoInvNote</c>).
/// AccountingDocument birlikte sahiplenir: fatura/iade/düzeltme/masraf/alacak/borç/diğer.
/// Satırlar <c>InvNote.Items</c> → <c>note_lines</c>.
/// Tutar: hesaplayıcıdan gelen brüt <c>Total</c> saklanır (xpoInvNote.Total).
/// Concurrency: xmin (RowVer ile uyumlu).
/// </summary>
internal sealed class AccountingNoteConfiguration : IEntityTypeConfiguration<AccountingNote>
{
    public void Configure(EntityTypeBuilder<AccountingNote> builder)
    {
        // The database rejects any insert or update whose Total is zero or negative; the quotes
        // keep the column name's exact case in the check.
        builder.ToTable("notes", t => t.HasCheckConstraint("ck_notes_total", "\"Total\" > 0"));

        // Kind is stored as the enum member's name, not its number, so renaming a member no longer
        // matches existing rows.
        builder.Property(n => n.Kind).HasConversion<string>().HasMaxLength(16);
        builder.Property(n => n.Number).HasMaxLength(32);
        builder.HasIndex(n => n.Number).IsUnique(); // seri+sıra ile uniq → NoteNumberConflictException

        builder.Property(n => n.CustomerName).HasMaxLength(200);
        builder.Property(n => n.CustomerTaxId).HasMaxLength(32);
        builder.Property(n => n.CustomerAddress).HasMaxLength(500);
        builder.Property(n => n.Title).HasMaxLength(200);
        builder.Property(n => n.PaymentMethod).HasMaxLength(16);
        builder.Property(n => n.Notes).HasMaxLength(1000);

        builder.Property(n => n.Total).HasPrecision(18, 2);

        // Kaynak → yerleşik Note idempotency (Note belge, Sales→Note).
        builder.Property(n => n.Source).HasMaxLength(64);
        builder.Property(n => n.SourceNumber).HasMaxLength(64);
        // This composite index speeds finding a note by its origin but is not unique, so it does
        // not by itself stop duplicates.
        builder.HasIndex(n => new { n.Source, n.SourceId });

        builder.Property(n => n.CreatedBy).HasMaxLength(256);

        builder.HasIndex(n => n.IssueDate);
        builder.HasIndex(n => n.CustomerId);

        // The database sets Version; saving a note loaded with an outdated Version throws
        // DbUpdateConcurrencyException.
        builder.Property(n => n.Version).IsRowVersion();

        // Each line carries NoteId, and deleting a note deletes its lines too.
        builder.HasMany(n => n.Lines).WithOne().HasForeignKey(l => l.NoteId).OnDelete(DeleteBehavior.Cascade);
        builder.Navigation(n => n.Lines).UsePropertyAccessMode(PropertyAccessMode.Field);
    }
}
