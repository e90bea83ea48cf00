/*
 * Maps sales documents and their lines onto PostgreSQL tables through Entity Framework Core. For
 * each entity, Configure sets column lengths, decimal precision, jsonb and text[] column types,
 * defaults, indexes and relationships. SalesDocument gets a global filter that hides cancelled
 * rows, and two partial unique indexes that likewise count only uncancelled rows, so those
 * uniqueness rules hold only among live documents. Lines hang off a document through a required,
 * cascade-deleting key, and the document reads and writes its line collection through a backing
 * field.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Domain;

namespace PrileNix.Sales.Server.Infrastructure;

internal sealed class SalesDocumentConfiguration : IEntityTypeConfiguration<SalesDocument> {
    public void Configure(EntityTypeBuilder<SalesDocument> builder) {
        builder.Property(d => d.FiscalNumber).HasMaxLength(32);
        builder.Property(d => d.FiscalPrinterNumber).HasMaxLength(32);
        builder.ToTable("documents");
        // Stored as a PostgreSQL text array, and the SQL default is an empty array, so rows
        // inserted without flags hold {} rather than NULL.
        builder.Property(d => d.Flags).HasColumnType("text[]").HasDefaultValueSql("'{}'::text[]");
        // Every query on documents silently drops rows with CancelledAt set, including lookups by
        // Number, so code that must see cancelled documents has to call IgnoreQueryFilters.
        builder.HasQueryFilter(d => d.CancelledAt == null);
        builder.Property(d => d.Number).HasMaxLength(32);
        // Unlike the filtered indexes below, this uniqueness also covers cancelled documents, so a
        // cancelled document's number cannot be issued again.
        builder.HasIndex(d => d.Number).IsUnique();
        // The enum is saved by member name, and the index filters below compare against those
        // names, so renaming a Type member silently breaks them.
        builder.Property(d => d.Type).HasConversion<string>().HasMaxLength(24);
        builder.Property(d => d.OrderNumber).HasMaxLength(32);
        builder.Property(d => d.CustomerName).HasMaxLength(200);
        builder.Property(d => d.CustomerTaxId).HasMaxLength(32);
        builder.Property(d => d.RecipientName).HasMaxLength(200);
        builder.Property(d => d.PointOfSaleCode).HasMaxLength(16);
        builder.Property(d => d.GoodsIssueNumber).HasMaxLength(32);
        builder.Property(d => d.SourceType).HasMaxLength(64);
        builder.Property(d => d.SourceNumber).HasMaxLength(32);
        builder.HasIndex(d => new { d.SourceType, d.SourceId });

        // Restrict means a point of sale cannot be deleted while any document still references it.
        builder.HasOne<PointOfSale>()
            .WithMany()
            .HasForeignKey(d => d.PointOfSaleId)
            .OnDelete(DeleteBehavior.Restrict);
        builder.HasIndex(d => d.CustomerId);
        builder.Property(d => d.DeliveryAddress).HasMaxLength(600);
        builder.Property(d => d.PaymentMethod).HasMaxLength(16);

        builder.Property(d => d.CustomerOrderNumber).HasMaxLength(64);
        builder.Property(d => d.ExemptionBasis).HasMaxLength(256);

        builder.Property(d => d.CustomerAddress).HasMaxLength(600);
        builder.Property(d => d.CorrectionData).HasColumnType("jsonb");
        builder.Property(d => d.StockReturnNumber).HasMaxLength(200);

        // At most one live correction, receipt return or syvario refund per corrected document;
        // cancelling one frees the slot for a new one.
        builder.HasIndex(d => d.CorrectedDocumentId)
            .IsUnique()
            .HasFilter("\"Type\" IN ('Correction', 'ReceiptReturn', 'SyvarioRefund') AND \"CancelledAt\" IS NULL")
            .HasDatabaseName("IX_documents_CorrectedDocumentId_chain");
        builder.HasIndex(d => d.OriginalDocumentId);

        // Precision 7,2 holds values up to 99999.99 with two decimals.
        builder.Property(d => d.DiscountPercent).HasPrecision(7, 2);
        builder.Property(d => d.CorrectedNumber).HasMaxLength(32);
        builder.Property(d => d.PreviousAdvanceNumbers).HasMaxLength(2000);
        builder.Property(d => d.OrderSnapshot).HasColumnType("jsonb");
        builder.Property(d => d.AdvanceSettlement).HasColumnType("jsonb");
        builder.Property(d => d.ToPay).HasPrecision(18, 2);
        // Ignore keeps this derived value out of the table, and the other Ignore calls below do
        // the same for their properties.
        builder.Ignore(d => d.IsAdvanceDocument);
        // Partial unique index: an advance payment can back at most one uncancelled advance
        // invoice, and cancelling that invoice frees the payment for a new one.
        builder.HasIndex(d => d.AdvancePaymentId)
            .IsUnique()
            .HasFilter("\"Type\" = 'AdvanceInvoice' AND \"CancelledAt\" IS NULL");
        // With Net as the sentinel, EF omits the column when the value is Net and the database
        // default fills in Net, so the stored value is the same either way; any other value is
        // written explicitly.
        builder.Property(d => d.PriceBasis)
            .HasConversion<string>().HasMaxLength(8)
            .HasDefaultValue(PriceBasis.Net).HasSentinel(PriceBasis.Net);
        builder.Property(d => d.VatCalculation)
            .HasConversion<string>().HasMaxLength(16)
            .HasDefaultValue(PrileNix.Sales.Contracts.VatCalculation.LineSum).HasSentinel(PrileNix.Sales.Contracts.VatCalculation.LineSum);
        builder.HasOne<SalesOrder>()
            .WithMany()
            .HasForeignKey(d => d.OrderId)
            .OnDelete(DeleteBehavior.Restrict);
        builder.Property(d => d.ArchiveSource).HasMaxLength(32);
        // The partial index covers only rows with a VatDay, so documents without one add nothing
        // to it.
        builder.HasIndex(d => d.VatDay)
            .HasFilter("\"VatDay\" IS NOT NULL");
        // Multi-currency: ExchangeRate is the mid-rate snapshot at issue time
        // (8 decimals). Currency is the ISO 4217 code (3 chars); RateTable is
        // the rate table reference (e.g. "A/123/2026").
        builder.Property(d => d.Currency).HasMaxLength(3);
        // Precision 18,8 leaves ten integer digits and eight decimals, for example 4.12345678.
        builder.Property(d => d.ExchangeRate).HasPrecision(18, 8);
        builder.Property(d => d.RateTable).HasMaxLength(32);
        // Currency totals snapshotted at issue time.
        builder.Property(d => d.CurrencyNet).HasPrecision(18, 2);
        builder.Property(d => d.CurrencyVat).HasPrecision(18, 2);
        builder.Property(d => d.CurrencyGross).HasPrecision(18, 2);
        builder.Ignore(d => d.Rate);
        builder.Ignore(d => d.CurrencyInfo);
        builder.Property(d => d.ImportSource).HasMaxLength(32);
        builder.Ignore(d => d.IsArchived);
        builder.Ignore(d => d.IsConsumerInvoice);
        builder.Ignore(d => d.IsCancelled);
        builder.Property(d => d.CancelledBy).HasMaxLength(256);
        builder.Property(d => d.CancelReason).HasMaxLength(500);
        builder.Property(d => d.KsefNumber).HasMaxLength(64);
        builder.Property(d => d.IssuedBy).HasMaxLength(64);
        builder.Property(d => d.Notes).HasMaxLength(2000);

        // Partial index on the boolean column that holds only rows where it is true.
        builder.HasIndex(d => d.PaymentsBySales)
            .HasFilter("\"PaymentsBySales\"");

        // Lines point back through a foreign key column named DocumentId, referenced by name. The
        // key is required, and deleting a document deletes its lines with it.
        builder.HasMany(d => d.Lines)
            .WithOne()
            .HasForeignKey("DocumentId")
            .IsRequired()
            .OnDelete(DeleteBehavior.Cascade);

        // EF reads and fills Lines through its backing field instead of the property accessor.
        builder.Navigation(d => d.Lines)
            .UsePropertyAccessMode(PropertyAccessMode.Field);
    }
}

internal sealed class SalesDocumentLineConfiguration : IEntityTypeConfiguration<SalesDocumentLine> {
    public void Configure(EntityTypeBuilder<SalesDocumentLine> builder) {
        builder.ToTable("document_lines");

        builder.Property(l => l.ProductName).HasMaxLength(200);
        builder.Property(l => l.VatCode).HasMaxLength(16).HasDefaultValue("");
        builder.Property(l => l.Gtu).HasMaxLength(8);
        builder.Property(l => l.Cn).HasMaxLength(10);
        builder.Property(l => l.Pkwiu).HasMaxLength(16);
        builder.Property(l => l.Description).HasMaxLength(1000);
        builder.Property(l => l.Unit).HasMaxLength(16);
        builder.Ignore(l => l.Currency);
        builder.Property(l => l.CurrencyListPrice).HasPrecision(18, 2);
        builder.Property(l => l.CurrencyNetPrice).HasPrecision(18, 2);
        builder.Property(l => l.CurrencyGrossPrice).HasPrecision(18, 2);
        builder.Property(l => l.CurrencyNetValue).HasPrecision(18, 2);
        builder.Property(l => l.CurrencyVatValue).HasPrecision(18, 2);
        // The line discount keeps four decimals (precision 9,4), which is finer than the
        // document-level 7,2.
        builder.Property(l => l.DiscountPercent).HasPrecision(9, 4);
        builder.Property(l => l.PriceSourceKind).HasMaxLength(32);
        builder.Property(l => l.PriceSourceText).HasMaxLength(200);

        // jsonb column that defaults to an empty object when a row is inserted without a value.
        builder.Property(l => l.CustomFields).HasColumnType("jsonb").HasDefaultValueSql("'{}'::jsonb");
    }
}
