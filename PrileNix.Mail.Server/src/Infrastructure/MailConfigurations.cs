/*
 * Maps the mail entities to tables through Entity Framework Core configuration classes, which set
 * table names, text lengths, enum-to-string conversions, keys, indexes and relationships. Deletes
 * cascade from an account to its access entries and folders, from a folder to its messages, and
 * from a message to its attachments, links and category assignments. Deleting one account
 * therefore clears all of its cached mail rows in one step. Enum properties are stored as member
 * names, so a renamed member no longer matches rows already saved. The file also declares the
 * category entities and seeds six fixed categories.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using PrileNix.Mail.Contracts;

namespace PrileNix.Mail.Server.Infrastructure;

internal sealed class MailAccountConfiguration : IEntityTypeConfiguration<MailAccount>
{
    public void Configure(EntityTypeBuilder<MailAccount> builder)
    {
        builder.ToTable("accounts");
        // Kind and both security settings are stored as enum names in columns of at most 16
        // characters, so a longer member name would not fit.
        builder.Property(a => a.Kind).HasConversion<string>().HasMaxLength(16);
        builder.Property(a => a.Name).HasMaxLength(100);
        builder.Property(a => a.Email).HasMaxLength(200);
        builder.Property(a => a.DisplayName).HasMaxLength(200);
        builder.Property(a => a.ImapHost).HasMaxLength(200);
        builder.Property(a => a.SmtpHost).HasMaxLength(200);
        builder.Property(a => a.ImapSecurity).HasConversion<string>().HasMaxLength(16);
        builder.Property(a => a.SmtpSecurity).HasConversion<string>().HasMaxLength(16);
        builder.Property(a => a.ProtectedUserName).HasMaxLength(2000);
        builder.Property(a => a.ProtectedPassword).HasMaxLength(2000);
        builder.Property(a => a.Signature).HasMaxLength(4000);
        builder.Property(a => a.LastError).HasMaxLength(1000);
        // Access entries have no navigation back to the account, and AccountId is their foreign
        // key. Deleting an account deletes its entries.
        builder.HasMany(a => a.Access).WithOne().HasForeignKey(a => a.AccountId).OnDelete(DeleteBehavior.Cascade);
        // Indexed so accounts can be found by their owner.
        builder.HasIndex(a => a.OwnerUserId);
    }
}

/// <summary>
/// The link to accounts is configured from the account side, so only the table and the lookup
/// indexes by user and by group are set here.
/// </summary>
internal sealed class MailAccountAccessConfiguration : IEntityTypeConfiguration<MailAccountAccess>
{
    public void Configure(EntityTypeBuilder<MailAccountAccess> builder)
    {
        builder.ToTable("account_access");
        builder.HasIndex(a => a.UserId);
        builder.HasIndex(a => a.GroupId);
    }
}

internal sealed class MailUserSettingsConfiguration : IEntityTypeConfiguration<MailUserSettings>
{
    public void Configure(EntityTypeBuilder<MailUserSettings> builder)
    {
        builder.ToTable("user_settings");
        // UserId is the primary key, so each user has at most one settings row and no separate
        // generated Id.
        builder.HasKey(s => s.UserId);
        builder.Property(s => s.Signature).HasMaxLength(4000);
    }
}

/// <summary>
/// A category that messages are tagged with through MailMessageCategory, with a Color string of up
/// to 7 characters and an Order value.
/// </summary>
public sealed class MailCategory
{
    public Guid Id { get; set; } = Guid.CreateVersion7();
    public string Name { get; set; } = "";
    public string Color { get; set; } = "";
    public int Order { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>
/// A join row between a message and a category. It has no Id of its own, and its key is the pair
/// set in its configuration.
/// </summary>
public sealed class MailMessageCategory
{
    public Guid MessageId { get; set; }
    public Guid CategoryId { get; set; }
}

internal sealed class MailCategoryConfiguration : IEntityTypeConfiguration<MailCategory>
{
    public void Configure(EntityTypeBuilder<MailCategory> builder)
    {
        builder.ToTable("categories");
        builder.Property(c => c.Name).HasMaxLength(50);
        // Seven characters fit a hex colour such as "#dc2626".
        builder.Property(c => c.Color).HasMaxLength(7);
        // Seed rows need fixed keys so migrations can compare them between model versions.
        // Changing an id, name, colour or order here produces a migration that updates or replaces
        // the row.
        builder.HasData(
            Seed("0193a000-0000-7000-8000-000000000001", "Pilne", "#dc2626", 1),
            Seed("0193a000-0000-7000-8000-000000000002", "Do zapłaty", "#ea580c", 2),
            Seed("0193a000-0000-7000-8000-000000000003", "Oczekuje", "#ca8a04", 3),
            Seed("0193a000-0000-7000-8000-000000000004", "Załatwione", "#16a34a", 4),
            Seed("0193a000-0000-7000-8000-000000000005", "Oferta", "#2563eb", 5),
            Seed("0193a000-0000-7000-8000-000000000006", "Reklamacja", "#9333ea", 6));
    }
    /// <summary>
    /// Builds one seed category from a literal id. Guid.Parse throws during model building if the
    /// string is malformed.
    /// </summary>
    private static MailCategory Seed(string id, string name, string color, int order) => new()
    {
        Id = Guid.Parse(id), Name = name, Color = color, Order = order, IsActive = true,
    };
}

internal sealed class MailMessageCategoryConfiguration : IEntityTypeConfiguration<MailMessageCategory>
{
    public void Configure(EntityTypeBuilder<MailMessageCategory> builder)
    {
        builder.ToTable("message_categories");
        // The composite key lets a message carry a given category at most once, so assigning it
        // twice is a key conflict.
        builder.HasKey(l => new { l.MessageId, l.CategoryId });
        // The key starts with MessageId, so finding messages by category alone needs this separate
        // index.
        builder.HasIndex(l => l.CategoryId);
        // Removing a message or a category removes its assignment rows.
        builder.HasOne<MailMessage>().WithMany().HasForeignKey(l => l.MessageId).OnDelete(DeleteBehavior.Cascade);
        builder.HasOne<MailCategory>().WithMany().HasForeignKey(l => l.CategoryId).OnDelete(DeleteBehavior.Cascade);
    }
}

internal sealed class MailFolderConfiguration : IEntityTypeConfiguration<MailFolder>
{
    public void Configure(EntityTypeBuilder<MailFolder> builder)
    {
        builder.ToTable("folders");
        builder.Property(f => f.Path).HasMaxLength(500);
        builder.Property(f => f.Name).HasMaxLength(200);
        builder.Property(f => f.Kind).HasConversion<string>().HasMaxLength(16);
        // Paths are unique within one account, so each account has at most one folder per path,
        // including the synthetic sent path.
        builder.HasIndex(f => new { f.AccountId, f.Path }).IsUnique();
        // Deleting an account deletes its folders, and that cascades on to their messages.
        builder.HasOne<MailAccount>().WithMany().HasForeignKey(f => f.AccountId).OnDelete(DeleteBehavior.Cascade);
    }
}

internal sealed class MailMessageConfiguration : IEntityTypeConfiguration<MailMessage>
{
    public void Configure(EntityTypeBuilder<MailMessage> builder)
    {
        builder.ToTable("messages");
        // ShownFolderId is computed from TargetFolderId and FolderId, so it has no column and
        // cannot be used in database queries.
        builder.Ignore(m => m.ShownFolderId);
        builder.Property(m => m.MessageId).HasMaxLength(1000);
        builder.Property(m => m.InReplyTo).HasMaxLength(1000);
        builder.Property(m => m.ThreadKey).HasMaxLength(1000);
        builder.Property(m => m.Subject).HasMaxLength(2000);
        builder.Property(m => m.FromAddress).HasMaxLength(500);
        builder.Property(m => m.FromName).HasMaxLength(500);
        builder.Property(m => m.To).HasMaxLength(20000);
        builder.Property(m => m.Cc).HasMaxLength(20000);
        builder.Property(m => m.Snippet).HasMaxLength(400);
        // Bodies and search text use unbounded text columns instead of length limits.
        builder.Property(m => m.TextBody).HasColumnType("text");
        builder.Property(m => m.HtmlBody).HasColumnType("text");
        builder.Property(m => m.SearchText).HasColumnType("text");
        // A UID is unique within its folder. The filter keeps rows with a null Uid out of the
        // index. The filter is raw SQL naming the column "Uid", so renaming the property means
        // changing this string too.
        builder.HasIndex(m => new { m.FolderId, m.Uid }).IsUnique().HasFilter("\"Uid\" IS NOT NULL");
        // These indexes support date-ordered listing per account and per folder.
        builder.HasIndex(m => new { m.AccountId, m.Date });
        builder.HasIndex(m => new { m.FolderId, m.Date });
        builder.HasIndex(m => m.ThreadKey);
        builder.HasIndex(m => m.MessageId);
        builder.HasOne<MailFolder>().WithMany().HasForeignKey(m => m.FolderId).OnDelete(DeleteBehavior.Cascade);
        // The cascade removes attachment rows only. The bytes kept under StoredName lie outside
        // the database.
        builder.HasMany(m => m.Attachments).WithOne().HasForeignKey(a => a.MessageId).OnDelete(DeleteBehavior.Cascade);
        // Links are deleted with their message, manual and excluded ones included.
        builder.HasMany(m => m.Links).WithOne().HasForeignKey(l => l.MessageId).OnDelete(DeleteBehavior.Cascade);
    }
}

internal sealed class MailAttachmentConfiguration : IEntityTypeConfiguration<MailAttachment>
{
    public void Configure(EntityTypeBuilder<MailAttachment> builder)
    {
        builder.ToTable("attachments");
        builder.Property(a => a.FileName).HasMaxLength(500);
        builder.Property(a => a.ContentType).HasMaxLength(200);
        builder.Property(a => a.StoredName).HasMaxLength(100);
        builder.Property(a => a.ContentId).HasMaxLength(500);
    }
}

internal sealed class MailLinkConfiguration : IEntityTypeConfiguration<MailLink>
{
    public void Configure(EntityTypeBuilder<MailLink> builder)
    {
        builder.ToTable("links");
        // There is one row per message, kind and target. Manual and Excluded are flags on that
        // same row, so an excluded match stays as a row rather than being deleted.
        builder.HasKey(l => new { l.MessageId, l.Kind, l.TargetId });
        builder.Property(l => l.Kind).HasMaxLength(32);
        builder.Property(l => l.Title).HasMaxLength(300);
        // Reverse lookup of the messages linked to one target of a given kind.
        builder.HasIndex(l => new { l.Kind, l.TargetId });
    }
}

internal sealed class MailDraftConfiguration : IEntityTypeConfiguration<MailDraft>
{
    public void Configure(EntityTypeBuilder<MailDraft> builder)
    {
        builder.ToTable("drafts");
        builder.Property(d => d.To).HasMaxLength(20000);
        builder.Property(d => d.Cc).HasMaxLength(20000);
        builder.Property(d => d.Subject).HasMaxLength(2000);
        builder.Property(d => d.Body).HasColumnType("text");
        // Prints and Links are jsonb columns, so their values must be valid JSON, and the entity
        // defaults them to "[]".
        builder.Property(d => d.Prints).HasColumnType("jsonb");
        builder.Property(d => d.Links).HasColumnType("jsonb");
        // Drafts are found by user. No foreign key to accounts or messages is configured here.
        builder.HasIndex(d => d.UserId);
    }
}
