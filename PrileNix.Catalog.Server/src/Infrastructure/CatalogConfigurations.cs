using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using PrileNix.Catalog.Contracts;
using PrileNix.Catalog.Server.Domain;

namespace PrileNix.Catalog.Server.Infrastructure;

internal sealed class ProductConfiguration : IEntityTypeConfiguration<Product>
{
    public void Configure(EntityTypeBuilder<Product> builder)
    {
        builder.ToTable("products");
        // Codes are stored upper-cased; one product per code.
        builder.Property(p => p.Code).HasMaxLength(32);
        builder.HasIndex(p => p.Code).IsUnique();
        builder.Property(p => p.Name).HasMaxLength(200);
        // Kinds are stored as member names, the values the list filters offer.
        builder.Property(p => p.Kind).HasConversion<string>().HasMaxLength(16);
        // Blank codes are stored as null (ProductClassification.Try* give null for "no code").
        builder.Property(p => p.Gtu).HasMaxLength(8).IsRequired(false);
        builder.Property(p => p.Cn).HasMaxLength(ProductClassification.MaxCnLength).IsRequired(false);
        builder.Property(p => p.Pkwiu).HasMaxLength(ProductClassification.MaxPkwiuLength).IsRequired(false);
        builder.Ignore(p => p.Codes);
        builder.Property(p => p.ShortDescription).HasMaxLength(CatalogRules.MaxShortDescriptionLength);
        builder.Property(p => p.Description).HasMaxLength(CatalogRules.MaxDescriptionLength);
        builder.Property(p => p.Translations).HasColumnType("text");
        builder.Property(p => p.CurrencyPrices).HasColumnType("text");
        // The list engine reads custom fields with ->>, so they live in jsonb.
        builder.Property(p => p.CustomFields).HasColumnType("jsonb").HasDefaultValueSql("'{}'::jsonb");
    }
}

internal sealed class CategoryConfiguration : IEntityTypeConfiguration<Category>
{
    public void Configure(EntityTypeBuilder<Category> builder)
    {
        builder.ToTable("categories");
        builder.Property(c => c.Name).HasMaxLength(CatalogRules.MaxCategoryNameLength);
        builder.Property(c => c.Translations).HasColumnType("text");
        builder.Property(c => c.DefaultGtu).HasMaxLength(8);
        builder.Property(c => c.DefaultCn).HasMaxLength(ProductClassification.MaxCnLength);
        builder.Property(c => c.DefaultPkwiu).HasMaxLength(ProductClassification.MaxPkwiuLength);
        // Path holds one 32-digit id and a slash per level; FullName one name and a separator per level.
        builder.Property(c => c.Path).HasColumnType("text");
        builder.Property(c => c.FullName).HasColumnType("text");
        builder.HasIndex(c => c.ParentId);
    }
}

internal sealed class ProductCategoryConfiguration : IEntityTypeConfiguration<ProductCategory>
{
    public void Configure(EntityTypeBuilder<ProductCategory> builder)
    {
        builder.ToTable("product_categories");
        builder.HasKey(pc => new { pc.ProductId, pc.CategoryId });
        builder.HasIndex(pc => pc.CategoryId);
    }
}

internal sealed class ProductBarcodeConfiguration : IEntityTypeConfiguration<ProductBarcode>
{
    public void Configure(EntityTypeBuilder<ProductBarcode> builder)
    {
        builder.ToTable("product_barcodes");
        // A code belongs to one product only; updates delete a product's old rows before adding new ones.
        builder.Property(b => b.Code).HasMaxLength(CatalogRules.MaxBarcodeLength);
        builder.HasIndex(b => b.Code).IsUnique();
        builder.HasIndex(b => b.ProductId);
        builder.Property(b => b.Kind).HasConversion<string>().HasMaxLength(16);
    }
}

internal sealed class ProductImageConfiguration : IEntityTypeConfiguration<ProductImage>
{
    public void Configure(EntityTypeBuilder<ProductImage> builder)
    {
        builder.ToTable("product_images");
        builder.Property(i => i.AltText).HasMaxLength(CatalogRules.MaxAltTextLength);
        builder.HasIndex(i => new { i.ProductId, i.SortOrder });
    }
}
