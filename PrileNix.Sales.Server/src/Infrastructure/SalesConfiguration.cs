/*
 * Maps the sales order aggregate and its history, document drafts with their lines, and order
 * lines onto database tables through EF Core fluent configuration. Each class configures one
 * entity: table name, string lengths, decimal precision, enums stored as strings, indexes and
 * relationships. Orders and drafts own their child rows with cascade delete, while links from
 * orders to customers and points of sale are restricted. Computed properties are ignored so they
 * get no columns, and jsonb column types with ::jsonb defaults tie the line tables to PostgreSQL.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Domain;

namespace PrileNix.Sales.Server.Infrastructure;

internal sealed class SalesOrderConfiguration : IEntityTypeConfiguration<SalesOrder>
{
    public void Configure(EntityTypeBuilder<SalesOrder> builder)
    {
        builder.ToTable("orders");
        builder.Property(o => o.Number).HasMaxLength(32);
        builder.HasIndex(o => o.Number).IsUnique();
        // The enum is stored by member name, so renaming a member changes what is written and
        // stops older rows from converting back, and the longest name must fit in 24 characters.
        builder.Property(o => o.Status).HasConversion<string>().HasMaxLength(24);
        // The sentinel equals the default, so an order left at None sends no value on insert and
        // the column default fills in None.
        builder.Property(o => o.ReservationMode).HasConversion<string>().HasMaxLength(16)
            .HasDefaultValue(ReservationMode.None).HasSentinel(ReservationMode.None);
        builder.Property(o => o.ReservationState).HasConversion<string>().HasMaxLength(16)
            .HasDefaultValue(OrderReservationState.None).HasSentinel(OrderReservationState.None);
        builder.Property(o => o.ConfirmedByName).HasMaxLength(256);
        builder.HasIndex(o => o.DeliveryDate);
        // WarehouseId leads this composite index, so it serves lookups by warehouse alone or by
        // warehouse plus reservation state, but not by state alone.
        builder.HasIndex(o => new { o.WarehouseId, o.ReservationState });
        builder.HasIndex(o => new { o.ReservationMode, o.ReservedUntil });
        builder.Property(o => o.Note).HasMaxLength(500);
        builder.Property(o => o.RecipientName).HasMaxLength(200);
        builder.Property(o => o.PointOfSaleCode).HasMaxLength(16);
        // Restrict makes deleting a point of sale that any order still references fail instead of
        // touching the order.
        builder.HasOne<PointOfSale>().WithMany().HasForeignKey(o => o.PointOfSaleId).OnDelete(DeleteBehavior.Restrict);
        builder.Property(o => o.DeliveryAddress).HasMaxLength(600);
        // RecipientId and, further down, CustomerId are two separate foreign keys to Customer with
        // no navigation, so one order can point at two different customers.
        builder.HasOne<Customer>().WithMany().HasForeignKey(o => o.RecipientId).OnDelete(DeleteBehavior.Restrict);
        builder.Property(o => o.CustomerOrderNumber).HasMaxLength(64);
        // With no sentinel given, a null PaymentMethod is left out of the insert and the database
        // stores Transfer.
        builder.Property(o => o.PaymentMethod).HasMaxLength(16).HasDefaultValue("Transfer");
        builder.Property(o => o.DiscountPercent).HasPrecision(7, 2);
        builder.Property(o => o.PriceBasis).HasConversion<string>().HasMaxLength(8)
            .HasDefaultValue(PriceBasis.Net).HasSentinel(PriceBasis.Net);
        builder.Property(o => o.VatCalculation).HasConversion<string>().HasMaxLength(16)
            .HasDefaultValue(VatCalculation.LineSum).HasSentinel(VatCalculation.LineSum);
        builder.Property(o => o.CustomerName).HasMaxLength(200);
        builder.Property(o => o.CustomerTaxId).HasMaxLength(32);
        builder.Property(o => o.CustomerAddress).HasMaxLength(600);
        builder.Property(o => o.NetTotal).HasPrecision(18, 2);
        builder.Property(o => o.VatTotal).HasPrecision(18, 2);
        builder.Property(o => o.GrossTotal).HasPrecision(18, 2);
        builder.Property(o => o.Currency).HasMaxLength(3);
        // Eight decimal places keep rates such as 25.12345678 exact, while the converted totals
        // below are rounded to cents.
        builder.Property(o => o.ExchangeRate).HasPrecision(18, 8);
        builder.Property(o => o.RateTable).HasMaxLength(32);
        builder.Property(o => o.CurrencyNet).HasPrecision(18, 2);
        builder.Property(o => o.CurrencyVat).HasPrecision(18, 2);
        builder.Property(o => o.CurrencyGross).HasPrecision(18, 2);
        // Derivované projekce – v DB žádné sloupce.
        builder.Ignore(o => o.Rate);
        builder.Ignore(o => o.CurrencyInfo);
        builder.HasOne<Customer>().WithMany().HasForeignKey(o => o.CustomerId).OnDelete(DeleteBehavior.Restrict);
        // OrderId exists here only as a shadow property on the line, and the required cascade
        // relationship deletes an order's lines and shipments with it.
        builder.HasMany(o => o.Lines).WithOne().HasForeignKey("OrderId").IsRequired().OnDelete(DeleteBehavior.Cascade);
        builder.HasMany(o => o.Shipments).WithOne().HasForeignKey("OrderId").IsRequired().OnDelete(DeleteBehavior.Cascade);
        // History uses the entity's own OrderId property and cascades as well, so deleting an
        // order also removes its audit rows.
        builder.HasMany(o => o.History).WithOne().HasForeignKey(h => h.OrderId).OnDelete(DeleteBehavior.Cascade);
        // Field access makes EF read and fill the backing field directly, so the navigation can be
        // exposed without a setter.
        builder.Navigation(o => o.Lines).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Navigation(o => o.Shipments).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Navigation(o => o.History).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Ignore(o => o.IsClosed);
        builder.Ignore(o => o.HoldsReservations);
    }
}

internal sealed class SalesOrderHistoryConfiguration : IEntityTypeConfiguration<SalesOrderHistory>
{
    public void Configure(EntityTypeBuilder<SalesOrderHistory> builder)
    {
        builder.ToTable("order_history");
        builder.Property(h => h.Action).HasConversion<string>().HasMaxLength(24);
        // An expiry noticed by the system has no user.
        builder.Property(h => h.UserName).HasMaxLength(256).IsRequired(false);
        builder.Property(h => h.Note).HasMaxLength(500);
        // Indexing OrderId before At lets one order's history be read in time order without a
        // separate sort.
        builder.HasIndex(h => new { h.OrderId, h.At });
    }
}

internal sealed class SalesDocumentDraftConfiguration : IEntityTypeConfiguration<SalesDocumentDraft>
{
    public void Configure(EntityTypeBuilder<SalesDocumentDraft> builder)
    {
        builder.ToTable("document_drafts");
        builder.Property(d => d.Currency).HasMaxLength(3);
        builder.Property(d => d.ExchangeRate).HasPrecision(18, 8);
        builder.Property(d => d.Notes).HasMaxLength(2000);
        builder.Property(d => d.Type).HasConversion<string>().HasMaxLength(16);
        builder.Property(d => d.CustomerName).HasMaxLength(200);
        builder.Property(d => d.PaymentMethod).HasMaxLength(16);
        builder.Property(d => d.UpdatedBy).HasMaxLength(256);
        // The row version is a concurrency token, so saving a draft changed by someone else since
        // it was loaded throws DbUpdateConcurrencyException rather than overwriting.
        builder.Property(d => d.RowVersion).IsRowVersion();
        builder.Property(d => d.CustomerOrderNumber).HasMaxLength(64);
        builder.Property(d => d.DiscountPercent).HasPrecision(7, 2);
        builder.Property(d => d.PriceBasis).HasConversion<string>().HasMaxLength(8);
        builder.Property(d => d.NetTotal).HasPrecision(18, 2);
        builder.Property(d => d.GrossTotal).HasPrecision(18, 2);
        builder.HasMany(d => d.Lines).WithOne().HasForeignKey(l => l.DraftId).OnDelete(DeleteBehavior.Cascade);
        builder.Navigation(d => d.Lines).UsePropertyAccessMode(PropertyAccessMode.Field);
    }
}

internal sealed class SalesDocumentDraftLineConfiguration : IEntityTypeConfiguration<SalesDocumentDraftLine>
{
    public void Configure(EntityTypeBuilder<SalesDocumentDraftLine> builder)
    {
        builder.ToTable("document_draft_lines");
        builder.Property(l => l.Quantity).HasPrecision(18, 4);
        builder.Property(l => l.NetPrice).HasPrecision(18, 2);
        builder.Property(l => l.VatRate).HasPrecision(5, 2);
        // A null VatCode is left out of the insert, so the column gets an empty string.
        builder.Property(l => l.VatCode).HasMaxLength(16).HasDefaultValue("");
        // New lines without custom fields get an empty JSON object rather than null.
        builder.Property(l => l.CustomFields).HasColumnType("jsonb").HasDefaultValueSql("'{}'::jsonb");
        builder.Property(l => l.Name).HasMaxLength(200);
        builder.Property(l => l.Description).HasMaxLength(1000);
        builder.Property(l => l.DiscountPercent).HasPrecision(7, 2);
    }
}

internal sealed class SalesOrderLineConfiguration : IEntityTypeConfiguration<SalesOrderLine>
{
    public void Configure(EntityTypeBuilder<SalesOrderLine> builder)
    {
        // The check constraint rejects a negative shipped quantity at the database even if the
        // application lets one through.
        builder.ToTable("order_lines", t => t.HasCheckConstraint("ck_order_lines_shipped", "\"ShippedQuantity\" >= 0"));
        builder.Ignore(l => l.OpenQuantity);
        builder.Ignore(l => l.BilledQuantity);
        builder.Property(l => l.ShortageCode).HasMaxLength(16);
        builder.Property(l => l.ShortageReason).HasMaxLength(100);
        builder.Property(l => l.ShortageNote).HasMaxLength(200);
        builder.Property(l => l.ShortageBy).HasMaxLength(256);
        // The filter keeps only lines with a shortage code in the index, so lines without a
        // shortage add nothing to it.
        builder.HasIndex(l => l.ShortageCode).HasFilter("\"ShortageCode\" IS NOT NULL");
        builder.Property(l => l.CustomFields).HasColumnType("jsonb").HasDefaultValueSql("'{}'::jsonb");
        builder.Property(l => l.Name).HasMaxLength(200).HasDefaultValue("");
        builder.Property(l => l.Description).HasMaxLength(1000);
        builder.Property(l => l.VatCode).HasMaxLength(16).HasDefaultValue("");
        // Order lines keep this percentage to four decimals at precision 9, while draft lines and
        // the order header use two decimals at precision 7.
        builder.Property(l => l.DiscountPercent).HasPrecision(9, 4);
        builder.Property(l => l.LineDiscountPercent).HasPrecision(7, 2);
        builder.Property(l => l.PriceBinding).HasDefaultValue(false);
        builder.Property(l => l.PriceSourceKind).HasMaxLength(32);
        builder.Property(l => l.PriceSourceText).HasMaxLength(200);
        builder.Property(l => l.NetValue).HasPrecision(18, 2);
        builder.Property(l => l.VatValue).HasPrecision(18, 2);
        builder.Property(l => l.GrossValue).HasPrecision(18, 2);
    }
}
