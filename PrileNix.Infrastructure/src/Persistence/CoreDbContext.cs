using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Infrastructure.Security;

namespace PrileNix.Infrastructure.Persistence;

/// <summary>
/// The core's own tables in the company database (schema <c>core</c>): users and roles of Identity,
/// settings, dictionaries, numbering, layouts, jobs and the notification queue. Like a
/// <see cref="PluginDbContext"/> it runs on the scope's <see cref="IDbSession"/>, so it shares the
/// connection and the transaction with the plugins' contexts.
/// </summary>
public sealed class CoreDbContext : IdentityDbContext<AppUser, AppRole, Guid>
{
    /// <summary>
    /// The schema of every core table, and of the migrations history table set up in OnConfiguring.
    /// </summary>
    public const string Schema = "core";
    /// <summary>
    /// Kept for OnConfiguring, which reads the session's connection after the constructor has run.
    /// </summary>
    private readonly IDbSession _session;

    public CoreDbContext(IDbSession session)
    {
        _session = session;
        // Enlisted in the constructor, so the session knows the context before it runs any query.
        session.Enlist(this);
    }

    /// <summary>
    /// Each property calls Set&lt;T&gt;() on access. Table names, keys and indexes come from
    /// OnModelCreating, not from these names.
    /// </summary>
    public DbSet<RefreshToken> RefreshTokens => Set<RefreshToken>();
    public DbSet<PersonalToken> PersonalTokens => Set<PersonalToken>();
    public DbSet<TrustedDevice> TrustedDevices => Set<TrustedDevice>();
    public DbSet<RolePermission> RolePermissions => Set<RolePermission>();
    public DbSet<UserGroup> UserGroups => Set<UserGroup>();
    public DbSet<UserGroupMember> UserGroupMembers => Set<UserGroupMember>();
    public DbSet<CompanySettings> CompanySettings => Set<CompanySettings>();
    public DbSet<BankAccountEntry> BankAccounts => Set<BankAccountEntry>();
    public DbSet<UnitEntry> Units => Set<UnitEntry>();
    public DbSet<VatRateEntry> VatRates => Set<VatRateEntry>();
    public DbSet<PaymentMethodEntry> PaymentMethods => Set<PaymentMethodEntry>();
    public DbSet<CurrencyEntry> Currencies => Set<CurrencyEntry>();
    public DbSet<CountryEntry> Countries => Set<CountryEntry>();
    public DbSet<EuCountryEntry> EuCountries => Set<EuCountryEntry>();
    public DbSet<DayOffEntry> DaysOff => Set<DayOffEntry>();
    public DbSet<ExchangeRateEntry> ExchangeRates => Set<ExchangeRateEntry>();
    public DbSet<DocumentTypeEntry> DocumentTypes => Set<DocumentTypeEntry>();
    public DbSet<DocumentTypeOptionEntry> DocumentTypeOptions => Set<DocumentTypeOptionEntry>();
    public DbSet<DisabledDocumentTypeEntry> DisabledDocumentTypes => Set<DisabledDocumentTypeEntry>();
    public DbSet<NumberSequenceEntry> NumberSequences => Set<NumberSequenceEntry>();
    public DbSet<DocumentHistoryEntry> DocumentHistory => Set<DocumentHistoryEntry>();
    public DbSet<CustomFieldDefinition> CustomFields => Set<CustomFieldDefinition>();
    public DbSet<ViewLayoutEntry> ViewLayouts => Set<ViewLayoutEntry>();
    public DbSet<UiStateEntry> UiStates => Set<UiStateEntry>();
    public DbSet<ListLayoutEntry> ListLayouts => Set<ListLayoutEntry>();
    public DbSet<ListFilterSetEntry> ListFilterSets => Set<ListFilterSetEntry>();
    public DbSet<ListFilterDefaultEntry> ListFilterDefaults => Set<ListFilterDefaultEntry>();
    public DbSet<DashboardEntry> Dashboards => Set<DashboardEntry>();
    public DbSet<MenuGroupOrderEntry> MenuGroupOrder => Set<MenuGroupOrderEntry>();
    public DbSet<PrintSettingsEntry> PrintSettings => Set<PrintSettingsEntry>();
    public DbSet<PrintTemplateEntry> PrintTemplates => Set<PrintTemplateEntry>();
    public DbSet<PluginState> PluginStates => Set<PluginState>();
    public DbSet<PluginSettingsEntry> PluginSettings => Set<PluginSettingsEntry>();
    public DbSet<PluginSecretEntry> PluginSecrets => Set<PluginSecretEntry>();
    public DbSet<JobSchedule> JobSchedules => Set<JobSchedule>();
    public DbSet<JobRun> JobRuns => Set<JobRun>();
    public DbSet<NotificationEntry> Notifications => Set<NotificationEntry>();
    public DbSet<NotificationTemplateEntry> NotificationTemplates => Set<NotificationTemplateEntry>();

    /// <summary>
    /// The history table takes PluginDbContext's table name but sits in the core schema.
    /// </summary>
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // The connection is the session's; the context never opens one of its own.
        optionsBuilder.UseNpgsql(_session.Connection,
            npgsql => npgsql.MigrationsHistoryTable(PluginDbContext.MigrationsHistoryTable, Schema));
    }

    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        // Raw SQL compares statuses and kinds by their names ("Pending", "Queued", "Nbp", "Export0").
        configurationBuilder.Properties<Enum>().HaveConversion<string>();
    }

    protected override void OnModelCreating(ModelBuilder builder)
    {
        // Identity keeps its own table names ("AspNetUsers", "AspNetRoles", …), in the core schema.
        base.OnModelCreating(builder);
        // Applies to every table below and to Identity's, since none of them names a schema of its
        // own.
        builder.HasDefaultSchema(Schema);

        builder.Entity<RefreshToken>(e =>
        {
            e.ToTable("refresh_tokens");
            // Tokens are looked up by their hash. A second row with the same hash fails on insert,
            // and the same holds for the two token tables below.
            e.HasIndex(x => x.TokenHash).IsUnique();
        });
        builder.Entity<PersonalToken>(e =>
        {
            e.ToTable("personal_tokens");
            e.HasIndex(x => x.TokenHash).IsUnique();
        });
        builder.Entity<TrustedDevice>(e =>
        {
            e.ToTable("trusted_devices");
            e.HasIndex(x => x.TokenHash).IsUnique();
        });
        builder.Entity<RolePermission>(e =>
        {
            e.ToTable("role_permissions");
            // A role holds each permission at most once.
            e.HasKey(x => new { x.RoleId, x.Permission });
            // Deleting a role deletes its permission rows with it.
            e.HasOne<AppRole>().WithMany().HasForeignKey(x => x.RoleId).OnDelete(DeleteBehavior.Cascade);
        });
        builder.Entity<UserGroup>(e => e.ToTable("user_groups"));
        builder.Entity<UserGroupMember>(e =>
        {
            e.ToTable("user_group_members");
            // A user is in a group at most once. Deleting either the group or the user removes the
            // membership.
            e.HasKey(x => new { x.GroupId, x.UserId });
            e.HasOne<UserGroup>().WithMany().HasForeignKey(x => x.GroupId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne<AppUser>().WithMany().HasForeignKey(x => x.UserId).OnDelete(DeleteBehavior.Cascade);
        });

        builder.Entity<CompanySettings>(e =>
        {
            e.ToTable("company_settings");
            // The one row is always CompanySettings.SingletonId, never generated.
            e.Property(x => x.Id).ValueGeneratedNever();
        });
        builder.Entity<BankAccountEntry>(e => e.ToTable("bank_accounts"));

        // Dictionaries are keyed by their code (the VAT migration upserts ON CONFLICT ("Code")).
        builder.Entity<UnitEntry>(e => { e.ToTable("units"); e.HasKey(x => x.Code); });
        builder.Entity<VatRateEntry>(e => { e.ToTable("vat_rates"); e.HasKey(x => x.Code); });
        builder.Entity<PaymentMethodEntry>(e => { e.ToTable("payment_methods"); e.HasKey(x => x.Code); });
        builder.Entity<CurrencyEntry>(e => { e.ToTable("currencies"); e.HasKey(x => x.Code); });
        builder.Entity<CountryEntry>(e => { e.ToTable("countries"); e.HasKey(x => x.Code); });
        // No key is set here, so EF Core's key convention decides it.
        builder.Entity<EuCountryEntry>(e => e.ToTable("eu_countries"));
        // One row per date.
        builder.Entity<DayOffEntry>(e => { e.ToTable("days_off"); e.HasKey(x => x.Date); });
        builder.Entity<ExchangeRateEntry>(e =>
        {
            e.ToTable("exchange_rates");
            // The NBP upsert's ON CONFLICT ("Currency", "Date") needs this unique index.
            e.HasIndex(x => new { x.Currency, x.Date }).IsUnique();
        });

        builder.Entity<DocumentTypeEntry>(e => { e.ToTable("document_types"); e.HasKey(x => x.Key); });
        builder.Entity<DocumentTypeOptionEntry>(e =>
        {
            e.ToTable("document_type_options");
            // Key order is type key, then option key. DocumentTypeService passes the values to
            // FindAsync in this order.
            e.HasKey(x => new { x.TypeKey, x.OptionKey });
        });
        builder.Entity<DisabledDocumentTypeEntry>(e => { e.ToTable("disabled_document_types"); e.HasKey(x => x.Key); });
        // The counter upsert in DocumentTypeService runs ON CONFLICT ("Key"), which relies on this
        // key.
        builder.Entity<NumberSequenceEntry>(e => { e.ToTable("number_sequences"); e.HasKey(x => x.Key); });
        builder.Entity<DocumentHistoryEntry>(e =>
        {
            e.ToTable("document_history");
            // Not unique, because one document has many history rows.
            e.HasIndex(x => new { x.DocumentType, x.DocumentId });
        });

        builder.Entity<CustomFieldDefinition>(e =>
        {
            e.ToTable("custom_fields");
            // A field key is unique within one entity key. The same key may appear under different
            // entities.
            e.HasIndex(x => new { x.EntityKey, x.Key }).IsUnique();
        });
        builder.Entity<ViewLayoutEntry>(e => e.ToTable("view_layouts"));
        builder.Entity<UiStateEntry>(e => e.ToTable("ui_states"));
        builder.Entity<ListLayoutEntry>(e => e.ToTable("list_layouts"));
        builder.Entity<ListFilterSetEntry>(e => e.ToTable("list_filter_sets"));
        builder.Entity<ListFilterDefaultEntry>(e =>
        {
            e.ToTable("list_filter_defaults");
            // At most one default filter per list and user.
            e.HasKey(x => new { x.ListKey, x.UserId });
        });
        builder.Entity<DashboardEntry>(e =>
        {
            e.ToTable("dashboards");
            // Groups have no DbSet of their own. They are reached through their dashboard and
            // deleted with it.
            e.HasMany(x => x.Groups).WithOne().HasForeignKey(x => x.DashboardId).OnDelete(DeleteBehavior.Cascade);
        });
        builder.Entity<DashboardGroupEntry>(e =>
        {
            e.ToTable("dashboard_groups");
            // A group appears at most once per dashboard.
            e.HasKey(x => new { x.DashboardId, x.GroupId });
        });
        builder.Entity<MenuGroupOrderEntry>(e => { e.ToTable("menu_group_order"); e.HasKey(x => x.Key); });

        builder.Entity<PrintSettingsEntry>(e => { e.ToTable("print_settings"); e.HasKey(x => x.DefinitionKey); });
        builder.Entity<PrintTemplateEntry>(e => e.ToTable("print_templates"));

        builder.Entity<PluginState>(e => { e.ToTable("plugin_states"); e.HasKey(x => x.PluginId); });
        builder.Entity<PluginSettingsEntry>(e =>
        {
            e.ToTable("plugin_settings");
            e.HasKey(x => x.Key);
            // Plugins edit the values in SQL with jsonb_set.
            e.Property(x => x.Values).HasColumnType("jsonb");
            // PostgreSQL's xmin, a uint that changes with every write of the row.
            e.Property(x => x.RowVersion).IsRowVersion();
        });
        builder.Entity<PluginSecretEntry>(e =>
        {
            e.ToTable("plugin_secrets");
            // One secret per secret key within each settings row.
            e.HasKey(x => new { x.SettingsKey, x.SecretKey });
        });

        builder.Entity<JobSchedule>(e =>
        {
            e.ToTable("job_schedules");
            e.HasKey(x => x.JobKey);
            // The scheduler inserts CAST(… AS jsonb).
            e.Property(x => x.Parameters).HasColumnType("jsonb");
        });
        builder.Entity<JobRun>(e =>
        {
            e.ToTable("job_runs");
            // Enums are stored as their names (ConfigureConventions), so Status in this index is
            // text.
            e.HasIndex(x => new { x.Status, x.NotBefore });
            e.HasIndex(x => x.JobKey);
        });

        builder.Entity<NotificationEntry>(e =>
        {
            e.ToTable("notifications");
            // As for job runs, Status here is stored as text.
            e.HasIndex(x => new { x.Status, x.NextAttemptAt });
        });
        builder.Entity<NotificationTemplateEntry>(e =>
        {
            e.ToTable("notification_templates");
            // Key first, language second: FindAsync([key, language]).
            e.HasKey(x => new { x.Key, x.Language });
        });
    }
}
