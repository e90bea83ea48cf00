/*
 * Entity Framework Core mappings for the inventory model: stock movements and their lines,
 * movement reasons with seed rows, stocktakings with their lines and counts, movement photos and
 * stock reservations. Each class sets the table name, column lengths, decimal precision,
 * enum-to-string storage, indexes and relationships of one entity. Warehouse references use
 * Restrict, so a warehouse still referenced by documents, stocktakings or reservations cannot be
 * deleted. Child rows (movement lines, stocktaking lines and counts, photos) are removed together
 * with their parent through cascading deletes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using PrileNix.Inventory.Contracts;
using PrileNix.Inventory.Server.Domain;

namespace PrileNix.Inventory.Server.Infrastructure;

/// <summary>
/// Dokument ruchu. Numer ujęty w unikalny indeks.
/// </summary>
internal sealed class StockMovementConfiguration : IEntityTypeConfiguration<StockMovement>
{
    public void Configure(EntityTypeBuilder<StockMovement> builder)
    {
        builder.ToTable("stock_movements");
        builder.Property(m => m.Number).HasMaxLength(32);
        // The database enforces the unique number, so inserting a second movement with an existing
        // number fails on save.
        builder.HasIndex(m => m.Number).IsUnique();
        // Type and Status are stored as enum member names rather than integers, so renaming an
        // enum member stops existing rows from reading back.
        builder.Property(m => m.Type).HasConversion<string>().HasMaxLength(24);
        builder.Property(m => m.Status).HasConversion<string>().HasMaxLength(16);
        // Korekta zachowuje numer i identyfikator korygowanego dokumentu.
        builder.Property(m => m.CorrectedNumber).HasMaxLength(32);
        // Only an index is declared here, with no relationship; it speeds up finding the
        // corrections that point to a given movement.
        builder.HasIndex(m => m.CorrectedMovementId);
        builder.Property(m => m.Note).HasMaxLength(500);
        builder.Property(m => m.ReferenceType).HasMaxLength(64);
        // ReferenceType comes first, so filters on the type alone can also use this index.
        builder.HasIndex(m => new { m.ReferenceType, m.ReferenceId });
        builder.Property(m => m.ReasonCode).HasMaxLength(16);
        builder.Property(m => m.CostCenterName).HasMaxLength(200);
        builder.Property(m => m.EmployeeName).HasMaxLength(256);
        builder.Property(m => m.OrderNumber).HasMaxLength(64);
        builder.Property(m => m.ProtocolDescription).HasMaxLength(4000);
        builder.Property(m => m.ProtocolPersons).HasMaxLength(1000);
        // Serves listings filtered by movement type and a range of posting dates.
        builder.HasIndex(m => new { m.Type, m.PostedAt });
        // Ignored members get no column, so LINQ filters on them cannot be translated to SQL.
        builder.Ignore(m => m.IsInternal);
        builder.Ignore(m => m.WarehouseId);
        // Both warehouse links are separate relationships without navigation properties.
        builder.HasOne<Warehouse>().WithMany().HasForeignKey(m => m.SourceWarehouseId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne<Warehouse>().WithMany().HasForeignKey(m => m.TargetWarehouseId).OnDelete(DeleteBehavior.Restrict);
        // MovementId is a shadow property that exists only in the model, not on the line class,
        // and every line must have a parent movement.
        builder.HasMany(m => m.Lines).WithOne().HasForeignKey("MovementId").IsRequired().OnDelete(DeleteBehavior.Cascade);
        // EF reads and writes the backing field directly, which lets the Lines property stay
        // read-only to callers.
        builder.Navigation(m => m.Lines).UsePropertyAccessMode(PropertyAccessMode.Field);
    }
}

internal sealed class StockMovementLineConfiguration : IEntityTypeConfiguration<StockMovementLine>
{
    public void Configure(EntityTypeBuilder<StockMovementLine> builder)
    {
        builder.ToTable("stock_movement_lines");
        // Unit prices keep four decimal places and value changes keep two, so digits beyond those
        // are lost when stored.
        builder.Property(l => l.UnitPrice).HasPrecision(18, 4);
        builder.Property(l => l.ValueChange).HasPrecision(18, 2);
    }
}

/// <summary>
/// Definicje przyczyn ruchu wewnętrznego. Seedowane przy utworzeniu bazy.
/// </summary>
internal sealed class MovementReasonConfiguration : IEntityTypeConfiguration<MovementReason>
{
    public void Configure(EntityTypeBuilder<MovementReason> builder)
    {
        builder.ToTable("movement_reasons");
        // The string code is the primary key, which HasData needs to identify each seed row.
        builder.HasKey(r => r.Code);
        builder.Property(r => r.Code).HasMaxLength(16);
        builder.Property(r => r.Name).HasMaxLength(100);
        // Types holds enum type names as text, comma-separated when a reason fits more than one
        // type, as INW shows; TypeList gets no column.
        builder.Property(r => r.Types).HasMaxLength(200);
        builder.Ignore(r => r.TypeList);
        // Seed rows become part of migrations, so editing, adding or removing entries here changes
        // the database only through the next migration; Order values step by ten.
        builder.HasData(
            Reason("PROD", "Produkcja własna", 10, nameof(StockMovementType.InternalReceipt)),
            Reason("NADW", "Nadwyżka", 20, nameof(StockMovementType.InternalReceipt)),
            Reason("ZWROT", "Zwrot z użycia wewnętrznego", 30, nameof(StockMovementType.InternalReceipt)),
            Reason("ZUZ", "Zużycie na potrzeby własne", 40, nameof(StockMovementType.InternalIssue)),
            Reason("USL", "Materiały do usług", 50, nameof(StockMovementType.InternalIssue)),
            Reason("PROBKI", "Próbki", 60, nameof(StockMovementType.InternalIssue)),
            Reason("REKL", "Reklama i marketing", 70, nameof(StockMovementType.InternalIssue)),
            Reason("ZNISZ", "Zniszczenie", 80, nameof(StockMovementType.WriteOff)),
            Reason("PRZET", "Przeterminowanie", 90, nameof(StockMovementType.WriteOff)),
            Reason("KRAD", "Kradzież", 100, nameof(StockMovementType.WriteOff)),
            Reason("PRZEP", "Przepakowanie", 110, nameof(StockMovementType.Repack)),
            Reason("BO", "Bilans otwarcia", 120, nameof(StockMovementType.OpeningBalance)),
            Reason("INW", "Różnice inwentaryzacyjne", 130,
                $"{nameof(StockMovementType.InternalReceipt)},{nameof(StockMovementType.InternalIssue)}"));
    }

    /// <summary>
    /// Using nameof keeps the seeded type names equal to the enum member names, which is the text
    /// form used for the Type columns.
    /// </summary>
    private static MovementReason Reason(string code, string name, int order, string types) => new()
    {
        Code = code, Name = name, Order = order, Types = types,
    };
}

/// <summary>
/// Spis natury magazynu. Numer ujęty w unikalny indeks.
/// </summary>
internal sealed class StocktakingConfiguration : IEntityTypeConfiguration<Stocktaking>
{
    public void Configure(EntityTypeBuilder<Stocktaking> builder)
    {
        builder.ToTable("stocktakings");
        builder.Property(s => s.Number).HasMaxLength(32);
        builder.HasIndex(s => s.Number).IsUnique();
        // Kind and Status are stored as enum names, each limited to 16 characters.
        builder.Property(s => s.Kind).HasConversion<string>().HasMaxLength(16);
        builder.Property(s => s.Status).HasConversion<string>().HasMaxLength(16);
        builder.Property(s => s.Categories).HasMaxLength(2000);
        builder.Property(s => s.Committee).HasMaxLength(1000);
        builder.Property(s => s.Note).HasMaxLength(1000);
        builder.Property(s => s.OpenedBy).HasMaxLength(256);
        builder.Property(s => s.ApprovedBy).HasMaxLength(256);
        // Numery dokumentów utworzonych przy zatwierdzeniu spisu.
        builder.Property(s => s.ReceiptNumber).HasMaxLength(32);
        builder.Property(s => s.IssueNumber).HasMaxLength(32);
        // Serves lookups of a warehouse's stocktakings in a given status.
        builder.HasIndex(s => new { s.WarehouseId, s.Status });
        builder.Ignore(s => s.IsActive);
        builder.HasOne<Warehouse>().WithMany().HasForeignKey(s => s.WarehouseId).OnDelete(DeleteBehavior.Restrict);
        // Lines and counts use the explicit StocktakingId property as their key to the parent and
        // are deleted with it.
        builder.HasMany(s => s.Lines).WithOne().HasForeignKey(l => l.StocktakingId).OnDelete(DeleteBehavior.Cascade);
        builder.HasMany(s => s.Counts).WithOne().HasForeignKey(c => c.StocktakingId).OnDelete(DeleteBehavior.Cascade);
        builder.Navigation(s => s.Lines).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Navigation(s => s.Counts).UsePropertyAccessMode(PropertyAccessMode.Field);
    }
}

internal sealed class StocktakingLineConfiguration : IEntityTypeConfiguration<StocktakingLine>
{
    public void Configure(EntityTypeBuilder<StocktakingLine> builder)
    {
        builder.ToTable("stocktaking_lines");
        // Book and counted quantities keep four decimal places.
        builder.Property(l => l.BookQuantity).HasPrecision(18, 4);
        builder.Property(l => l.CountedQuantity).HasPrecision(18, 4);
        builder.Property(l => l.LastPrice).HasPrecision(18, 4);
        builder.Property(l => l.LastCountedBy).HasMaxLength(256);
        // Jeden wiersz na towar w danym spisie.
        builder.HasIndex(l => new { l.StocktakingId, l.ProductId }).IsUnique();
        // Wersja wiersza wykrywa równoczesne zapisy tego samego wiersza.
        builder.Property(l => l.RowVersion).IsRowVersion();
        // A separate index is needed because the unique index starts with StocktakingId and does
        // not serve lookups by product alone.
        builder.HasIndex(l => l.ProductId);
    }
}

internal sealed class StocktakingCountConfiguration : IEntityTypeConfiguration<StocktakingCount>
{
    public void Configure(EntityTypeBuilder<StocktakingCount> builder)
    {
        builder.ToTable("stocktaking_counts");
        builder.Property(c => c.Quantity).HasPrecision(18, 4);
        // The count mode is stored as its enum name, up to 8 characters.
        builder.Property(c => c.Mode).HasConversion<string>().HasMaxLength(8);
        builder.Property(c => c.UserName).HasMaxLength(256);
        // Lists a stocktaking's counts in time order without scanning other stocktakings.
        builder.HasIndex(c => new { c.StocktakingId, c.At });
    }
}

internal sealed class MovementPhotoConfiguration : IEntityTypeConfiguration<MovementPhoto>
{
    public void Configure(EntityTypeBuilder<MovementPhoto> builder)
    {
        builder.ToTable("movement_photos");
        builder.Property(p => p.Large).HasMaxLength(100);
        builder.Property(p => p.Medium).HasMaxLength(100);
        builder.Property(p => p.Small).HasMaxLength(100);
        builder.HasIndex(p => p.MovementId);
        // Deleting a movement deletes its photo rows.
        builder.HasOne<StockMovement>().WithMany().HasForeignKey(p => p.MovementId).OnDelete(DeleteBehavior.Cascade);
    }
}

/// <summary>
/// Wpis rezerwacji towaru na magazynie.
/// </summary>
internal sealed class StockReservationConfiguration : IEntityTypeConfiguration<StockReservation>
{
    public void Configure(EntityTypeBuilder<StockReservation> builder)
    {
        builder.ToTable("stock_reservations");
        builder.Property(r => r.ReferenceType).HasMaxLength(64);
        builder.Property(r => r.Status).HasConversion<string>().HasMaxLength(16);
        builder.Property(r => r.ReferenceNumber).HasMaxLength(64);
        // Serves searches for reservations in a given status by expiry time.
        builder.HasIndex(r => new { r.Status, r.ExpiresAt });
        builder.HasIndex(r => new { r.ReferenceType, r.ReferenceId });
        // Serves lookups of one product's reservations in a warehouse, narrowed by status.
        builder.HasIndex(r => new { r.WarehouseId, r.ProductId, r.Status });
        builder.HasOne<Warehouse>().WithMany().HasForeignKey(r => r.WarehouseId).OnDelete(DeleteBehavior.Restrict);
    }
}
