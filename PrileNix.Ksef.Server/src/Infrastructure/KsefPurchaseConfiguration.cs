/*
 * Maps the purchase, purchase rule, sale, sale product rule, state and credential entities to
 * their tables for Entity Framework Core. The configurations cap string lengths and give money
 * amounts 18 digits with 2 decimals. Statuses, availability and the rule kinds are stored as enum
 * names rather than numbers. Unique indexes sit on natural keys such as KsefNumber, SellerNip and
 * Key. Purchases, purchase rules and sales carry a row version for optimistic concurrency, while
 * XML goes to text columns and structured values to jsonb.
 */
using PrileNix.Ksef.Contracts;
using PrileNix.Ksef.Server.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace PrileNix.Ksef.Server.Infrastructure;

internal sealed class KsefPurchaseConfiguration : IEntityTypeConfiguration<KsefPurchase>
{
    public void Configure(EntityTypeBuilder<KsefPurchase> builder)
    {
        builder.ToTable("purchases");

        builder.Property(p => p.KsefNumber).HasMaxLength(64);
        // A second purchase with an existing KsefNumber is rejected by the database instead of
        // becoming a duplicate row.
        builder.HasIndex(p => p.KsefNumber).IsUnique();
        builder.Property(p => p.InvoiceNumber).HasMaxLength(64);
        builder.Property(p => p.SellerNip).HasMaxLength(16);
        builder.Property(p => p.SellerName).HasMaxLength(300);
        builder.Property(p => p.Currency).HasMaxLength(3);
        builder.Property(p => p.Net).HasPrecision(18, 2);
        builder.Property(p => p.Vat).HasPrecision(18, 2);
        builder.Property(p => p.Gross).HasPrecision(18, 2);
        // The stored value is the enum member name, limited to 16 characters, so renaming a member
        // leaves older rows holding a name that no longer converts.
        builder.Property(p => p.Status).HasConversion<string>().HasMaxLength(16);
        // A composite index whose column order suits filtering by status first and then by issue
        // date.
        builder.HasIndex(p => new { p.Status, p.IssueDate });

        builder.Property(p => p.Xml).HasColumnType("text");
        builder.Property(p => p.CostDocumentNumber).HasMaxLength(32);
        builder.Property(p => p.RejectReason).HasMaxLength(500);
        builder.Property(p => p.Message).HasMaxLength(500);
        builder.Property(p => p.DecidedBy).HasMaxLength(256);
        // Entity Framework Core checks Version on update and throws DbUpdateConcurrencyException
        // when the row changed after it was read, rather than overwriting it.
        builder.Property(p => p.Version).IsRowVersion();
    }
}

internal sealed class KsefPurchaseRuleConfiguration : IEntityTypeConfiguration<KsefPurchaseRule>
{
    public void Configure(EntityTypeBuilder<KsefPurchaseRule> builder)
    {
        builder.ToTable("purchase_rules");

        builder.Property(r => r.SellerNip).HasMaxLength(16);
        // At most one rule can exist per seller NIP.
        builder.HasIndex(r => r.SellerNip).IsUnique();
        builder.Property(r => r.SellerName).HasMaxLength(300);
        // Kind and Deduction are written as enum names of at most 8 characters each.
        builder.Property(r => r.Kind).HasConversion<string>().HasMaxLength(8);
        builder.Property(r => r.Deduction).HasConversion<string>().HasMaxLength(8);
        builder.Property(r => r.Description).HasMaxLength(500);
        builder.Property(r => r.UpdatedBy).HasMaxLength(256);
        builder.Property(r => r.Version).IsRowVersion();
    }
}

internal sealed class KsefSaleConfiguration : IEntityTypeConfiguration<KsefSale>
{
    public void Configure(EntityTypeBuilder<KsefSale> builder)
    {
        builder.ToTable("sales");

        builder.Property(s => s.KsefNumber).HasMaxLength(64);
        builder.HasIndex(s => s.KsefNumber).IsUnique();
        // Sale invoice numbers allow 256 characters, unlike the 64 allowed for purchases.
        builder.Property(s => s.InvoiceNumber).HasMaxLength(256);
        builder.Property(s => s.BuyerId).HasMaxLength(64);
        builder.Property(s => s.BuyerName).HasMaxLength(300);
        builder.Property(s => s.Currency).HasMaxLength(3);
        builder.Property(s => s.Kind).HasMaxLength(24);
        builder.Property(s => s.Net).HasPrecision(18, 2);
        builder.Property(s => s.Vat).HasPrecision(18, 2);
        builder.Property(s => s.Gross).HasPrecision(18, 2);
        builder.Property(s => s.Status).HasConversion<string>().HasMaxLength(16);
        builder.HasIndex(s => new { s.Status, s.IssueDate });
        // The index is not unique, so several sales may share one DocumentId.
        builder.HasIndex(s => s.DocumentId);
        builder.Property(s => s.Message).HasMaxLength(500);

        builder.Property(s => s.Xml).HasColumnType("text");
        builder.Property(s => s.DocumentNumber).HasMaxLength(32);
        // Created is serialized as JSON into a single jsonb column.
        builder.Property(s => s.Created).HasColumnType("jsonb");
        builder.Property(s => s.DecidedBy).HasMaxLength(256);
        builder.Property(s => s.Version).IsRowVersion();
    }
}

internal sealed class KsefSaleProductRuleConfiguration : IEntityTypeConfiguration<KsefSaleProductRule>
{
    public void Configure(EntityTypeBuilder<KsefSaleProductRule> builder)
    {
        builder.ToTable("sale_product_rules");

        builder.Property(r => r.Key).HasMaxLength(300);
        // Each Key value can have only one product rule row.
        builder.HasIndex(r => r.Key).IsUnique();
    }
}

internal sealed class KsefStateConfiguration : IEntityTypeConfiguration<KsefState>
{
    public void Configure(EntityTypeBuilder<KsefState> builder)
    {
        builder.ToTable("state");

        builder.Property(s => s.Availability).HasConversion<string>().HasMaxLength(16);
        // Messages is kept as jsonb rather than in a separate table.
        builder.Property(s => s.Messages).HasColumnType("jsonb");
    }
}

internal sealed class KsefCredentialConfiguration : IEntityTypeConfiguration<KsefCredential>
{
    public void Configure(EntityTypeBuilder<KsefCredential> builder)
    {
        builder.ToTable("credentials");

        // The protected token has no length cap.
        builder.Property(c => c.ProtectedToken).HasColumnType("text");
        builder.Property(c => c.UpdatedBy).HasMaxLength(256);
    }
}
