/*
 * Maps the customer aggregate and the point-of-sale tables onto PostgreSQL through EF Core
 * configurations. They set column widths and precisions, string-stored enums, the jsonb custom
 * fields and how deletes travel between tables. A customer's addresses, bank accounts, contacts
 * and recipient links, and a point's users and warehouses, are deleted with their owner and are
 * accessed through backing fields. Link tables use composite keys, so each pair can occur only
 * once.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using PrileNix.Sales.Server.Domain;

namespace PrileNix.Sales.Server.Infrastructure;

internal sealed class CustomerConfiguration : IEntityTypeConfiguration<Customer>
{
    public void Configure(EntityTypeBuilder<Customer> builder)
    {
        builder.ToTable("customers");
        builder.Property(c => c.Name).HasMaxLength(200);
        builder.Property(c => c.TaxId).HasMaxLength(32);
        builder.Property(c => c.PaymentMethod).HasMaxLength(16);
        // numeric(7,2) holds discounts up to 99999.99 with two decimals; CreditLimit below keeps
        // two decimals across 18 digits.
        builder.Property(c => c.DiscountPercent).HasPrecision(7, 2);
        builder.Property(c => c.CreditLimit).HasPrecision(18, 2);
        // Room for a three-letter currency code.
        builder.Property(c => c.Currency).HasMaxLength(3);
        // Stored as member names, like the other sales enums. Roles stays a number: the lists read
        // its bits.
        builder.Property(c => c.Type).HasConversion<string>().HasMaxLength(16);
        builder.Property(c => c.VatStatus).HasConversion<string>().HasMaxLength(16);
        // The lists and the custom-field filters read it with ->>.
        builder.Property(c => c.CustomFields).HasColumnType("jsonb").HasDefaultValueSql("'{}'::jsonb");
        // Deleting a group sets GroupId to null on its customers instead of deleting them.
        builder.HasOne<CustomerGroup>().WithMany().HasForeignKey(c => c.GroupId).OnDelete(DeleteBehavior.SetNull);
        // A customer that is another customer's payer cannot be deleted while that reference
        // exists.
        builder.HasOne<Customer>().WithMany().HasForeignKey(c => c.PayerId).OnDelete(DeleteBehavior.Restrict);
        // Deleting a customer deletes its delivery addresses, bank accounts, contacts and
        // recipient links in the database.
        builder.HasMany(c => c.DeliveryAddresses).WithOne().HasForeignKey(a => a.CustomerId).OnDelete(DeleteBehavior.Cascade);
        builder.HasMany(c => c.BankAccounts).WithOne().HasForeignKey(a => a.CustomerId).OnDelete(DeleteBehavior.Cascade);
        builder.HasMany(c => c.Contacts).WithOne().HasForeignKey(a => a.CustomerId).OnDelete(DeleteBehavior.Cascade);
        builder.HasMany(c => c.Recipients).WithOne().HasForeignKey(r => r.CustomerId).OnDelete(DeleteBehavior.Cascade);
        // EF Core reads and fills these collections through their backing fields, not through the
        // property accessors.
        builder.Navigation(c => c.DeliveryAddresses).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Navigation(c => c.BankAccounts).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Navigation(c => c.Contacts).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Navigation(c => c.Recipients).UsePropertyAccessMode(PropertyAccessMode.Field);
    }
}

internal sealed class CustomerBankAccountConfiguration : IEntityTypeConfiguration<CustomerBankAccount>
{
    public void Configure(EntityTypeBuilder<CustomerBankAccount> builder)
    {
        builder.ToTable("customer_bank_accounts");
        // Account numbers are stored up to 64 characters.
        builder.Property(a => a.Number).HasMaxLength(64);
        builder.Property(a => a.Description).HasMaxLength(200);
    }
}

internal sealed class DeliveryAddressConfiguration : IEntityTypeConfiguration<DeliveryAddress>
{
    public void Configure(EntityTypeBuilder<DeliveryAddress> builder)
    {
        builder.ToTable("customer_addresses");
        builder.Property(a => a.Name).HasMaxLength(200);
        builder.Property(a => a.Note).HasMaxLength(500);
    }
}

internal sealed class CustomerContactConfiguration : IEntityTypeConfiguration<CustomerContact>
{
    public void Configure(EntityTypeBuilder<CustomerContact> builder)
    {
        builder.ToTable("customer_contacts");
        builder.Property(c => c.Name).HasMaxLength(200);
        builder.Property(c => c.Note).HasMaxLength(500);
    }
}

internal sealed class CustomerRecipientConfiguration : IEntityTypeConfiguration<CustomerRecipient>
{
    public void Configure(EntityTypeBuilder<CustomerRecipient> builder)
    {
        builder.ToTable("customer_recipients");
        // A recipient is assigned to a customer once.
        builder.HasKey(r => new { r.CustomerId, r.RecipientId });
        // Second reference into customers. A customer assigned as someone's recipient cannot be
        // deleted, while deleting the owning customer still removes its links through the cascade
        // set on Recipients.
        builder.HasOne<Customer>().WithMany().HasForeignKey(r => r.RecipientId).OnDelete(DeleteBehavior.Restrict);
    }
}

internal sealed class CustomerGroupConfiguration : IEntityTypeConfiguration<CustomerGroup>
{
    public void Configure(EntityTypeBuilder<CustomerGroup> builder)
    {
        builder.ToTable("customer_groups");
        builder.Property(g => g.Code).HasMaxLength(32);
        // Group codes are unique across all groups, inactive ones included.
        builder.HasIndex(g => g.Code).IsUnique();
        builder.Property(g => g.Name).HasMaxLength(200);
        builder.Property(g => g.PaymentMethod).HasMaxLength(16);
        builder.Property(g => g.DiscountPercent).HasPrecision(7, 2);
    }
}

internal sealed class PointOfSaleConfiguration : IEntityTypeConfiguration<PointOfSale>
{
    public void Configure(EntityTypeBuilder<PointOfSale> builder)
    {
        builder.ToTable("points_of_sale");
        // Documents keep the point's code in 16 characters.
        builder.Property(p => p.Code).HasMaxLength(16);
        // Unique, so a code identifies exactly one point of sale.
        builder.HasIndex(p => p.Code).IsUnique();
        builder.Property(p => p.Name).HasMaxLength(200);
        // A point's user and warehouse links are deleted with it.
        builder.HasMany(p => p.Users).WithOne().HasForeignKey(u => u.PointOfSaleId).OnDelete(DeleteBehavior.Cascade);
        builder.HasMany(p => p.Warehouses).WithOne().HasForeignKey(w => w.PointOfSaleId).OnDelete(DeleteBehavior.Cascade);
        builder.Navigation(p => p.Users).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Navigation(p => p.Warehouses).UsePropertyAccessMode(PropertyAccessMode.Field);
    }
}

internal sealed class PointOfSaleUserConfiguration : IEntityTypeConfiguration<PointOfSaleUser>
{
    public void Configure(EntityTypeBuilder<PointOfSaleUser> builder)
    {
        builder.ToTable("point_of_sale_users");
        // The key is led by PointOfSaleId, so the extra UserId index serves lookups of the points
        // a given user belongs to.
        builder.HasKey(u => new { u.PointOfSaleId, u.UserId });
        builder.HasIndex(u => u.UserId);
    }
}

internal sealed class PointOfSaleWarehouseConfiguration : IEntityTypeConfiguration<PointOfSaleWarehouse>
{
    public void Configure(EntityTypeBuilder<PointOfSaleWarehouse> builder)
    {
        builder.ToTable("point_of_sale_warehouses");
        // A warehouse is linked to a given point of sale at most once.
        builder.HasKey(w => new { w.PointOfSaleId, w.WarehouseId });
    }
}
