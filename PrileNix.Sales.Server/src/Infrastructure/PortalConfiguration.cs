/*
 * Maps the customer-portal login tables and the payments table with EF Core. Portal accounts hang
 * on a customer, and login tokens and challenges hang on an account; each is deleted with its
 * owner. Tokens and challenges are found through unique hash columns. Payments get indexes on
 * their document and order ids but no foreign key to either.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using PrileNix.Sales.Server.Domain;

namespace PrileNix.Sales.Server.Infrastructure;

internal sealed class PortalAccountConfiguration : IEntityTypeConfiguration<PortalAccount>
{
    public void Configure(EntityTypeBuilder<PortalAccount> builder)
    {
        builder.ToTable("portal_accounts");
        // The login: one account per normalized e-mail.
        builder.HasIndex(a => a.Email).IsUnique();
        builder.HasIndex(a => a.CustomerId);
        // Deleting a customer removes its portal accounts, and their tokens and challenges follow
        // by cascade.
        builder.HasOne<Customer>().WithMany().HasForeignKey(a => a.CustomerId).OnDelete(DeleteBehavior.Cascade);
        // Stored by member name, up to 8 characters.
        builder.Property(a => a.TwoFactor).HasConversion<string>().HasMaxLength(8);
        builder.Property(a => a.PasswordHash).HasMaxLength(512);
        // A Data Protection payload, longer than the default string length.
        builder.Property(a => a.TotpSecret).HasMaxLength(1000);
        builder.Property(a => a.Phone).HasMaxLength(32);
    }
}

internal sealed class PortalLoginTokenConfiguration : IEntityTypeConfiguration<PortalLoginToken>
{
    public void Configure(EntityTypeBuilder<PortalLoginToken> builder)
    {
        builder.ToTable("portal_login_tokens");
        // A token hash identifies at most one login token.
        builder.HasIndex(t => t.TokenHash).IsUnique();
        builder.HasOne<PortalAccount>().WithMany().HasForeignKey(t => t.AccountId).OnDelete(DeleteBehavior.Cascade);
        // Same 1000-character width as the account's TotpSecret, since the pending value takes the
        // same form.
        builder.Property(t => t.PendingTotpSecret).HasMaxLength(1000);
        builder.Property(t => t.PendingPhone).HasMaxLength(32);
    }
}

internal sealed class PortalChallengeConfiguration : IEntityTypeConfiguration<PortalChallenge>
{
    public void Configure(EntityTypeBuilder<PortalChallenge> builder)
    {
        builder.ToTable("portal_challenges");
        builder.HasIndex(c => c.TokenHash).IsUnique();
        builder.HasOne<PortalAccount>().WithMany().HasForeignKey(c => c.AccountId).OnDelete(DeleteBehavior.Cascade);
        // An authenticator-app challenge has no sent code.
        builder.Property(c => c.CodeHash).IsRequired(false);
    }
}

internal sealed class SalesPaymentConfiguration : IEntityTypeConfiguration<SalesPayment>
{
    public void Configure(EntityTypeBuilder<SalesPayment> builder)
    {
        // The payment columns of the lists read "sales"."payments" (SalesPaymentSql).
        builder.ToTable("payments");
        // Kind is stored by member name, up to 16 characters.
        builder.Property(p => p.Kind).HasConversion<string>().HasMaxLength(16);
        builder.Property(p => p.Amount).HasPrecision(18, 2);
        builder.Property(p => p.PaymentMethod).HasMaxLength(32);
        builder.Property(p => p.Note).HasMaxLength(200);
        builder.Property(p => p.AdvanceInvoiceNumber).HasMaxLength(64);
        // DocumentId and OrderId are both nullable. Each index serves finding the payments of one
        // document or of one order.
        builder.HasIndex(p => p.DocumentId);
        builder.HasIndex(p => p.OrderId);
    }
}
