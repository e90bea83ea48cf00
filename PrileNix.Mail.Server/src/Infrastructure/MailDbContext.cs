/*
 * Exposes one DbSet per mail entity over a session passed to the plugin base context, placing the
 * tables in the mail schema.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;

namespace PrileNix.Mail.Server.Infrastructure;

/// <summary>
/// Kontekst schematu <c>mail</c>: konta, foldery i cache wiadomości.
/// </summary>
public sealed class MailDbContext(IDbSession session) : PluginDbContext(session)
{
    /// <summary>
    /// Overrides the base context's schema name, and every set below belongs to this one schema.
    /// </summary>
    public override string Schema => "mail";

    public DbSet<MailAccount> Accounts => Set<MailAccount>();
    public DbSet<MailAccountAccess> AccountAccess => Set<MailAccountAccess>();
    public DbSet<MailUserSettings> UserSettings => Set<MailUserSettings>();
    public DbSet<MailFolder> Folders => Set<MailFolder>();
    public DbSet<MailMessage> Messages => Set<MailMessage>();
    public DbSet<MailAttachment> Attachments => Set<MailAttachment>();
    public DbSet<MailLink> Links => Set<MailLink>();
    public DbSet<MailDraft> Drafts => Set<MailDraft>();
    public DbSet<MailCategory> Categories => Set<MailCategory>();
    public DbSet<MailMessageCategory> MessageCategories => Set<MailMessageCategory>();
}
