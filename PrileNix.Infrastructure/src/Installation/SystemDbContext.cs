/*
 * Maps the installation-management database in EF Core for PostgreSQL: the registry of installed
 * databases, operators, backup records, plans, targets and runs, the system log and its settings,
 * the installation record and the Data Protection keys. Options builds Npgsql options with a
 * migrations history table of its own, and the primary constructor takes those options.
 * OnModelCreating puts every mapped table in the schema named by SchemaName, caps column lengths,
 * adds indexes and makes two tables single-row with check constraints.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using PrileNix.Infrastructure.Logs;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Logs;
using PrileNix.Infrastructure.Installation.Copies;

namespace PrileNix.Infrastructure.Installation;

/// <summary>
/// База управления установкой (не Application): список установленных баз, операторы управления,
/// системный журнал (<c>system.Logs</c>).
/// </summary>
public sealed class SystemDbContext(DbContextOptions<SystemDbContext> options) : DbContext(options)
{
    /// <summary>
    /// Used both as the default schema and as the schema of the migrations history table, so
    /// changing it moves tables and history together.
    /// </summary>
    public const string SchemaName = "system";

    /// <summary>
    /// Each set is fetched through Set&lt;T&gt;() on access; no set is kept in a field.
    /// </summary>
    public DbSet<InstalledDatabase> Databases => Set<InstalledDatabase>();
    public DbSet<InstallationOperator> Operators => Set<InstallationOperator>();
    public DbSet<SystemLogRecord> Logs => Set<SystemLogRecord>();
    public DbSet<SystemLogSettingsRecord> LogSettings => Set<SystemLogSettingsRecord>();
    public DbSet<InstallationRecord> Installation => Set<InstallationRecord>();
    public DbSet<DatabaseBackupRecord> Backups => Set<DatabaseBackupRecord>();
    public DbSet<BackupPlan> BackupPlans => Set<BackupPlan>();
    public DbSet<BackupTarget> BackupTargets => Set<BackupTarget>();
    public DbSet<BackupRun> BackupRuns => Set<BackupRun>();
    /// <summary>Ключи Data Protection (общий keyring кластера установки).</summary>
    public DbSet<DataProtectionKeyRecord> DataProtectionKeys => Set<DataProtectionKeyRecord>();

    /// <summary>Параметры подключения — к базе-донору <c>postgres</c> (схема <c>system</c> создаётся установщиком).</summary>
    public static DbContextOptions<SystemDbContext> Options(string connectionString)
    {
        var optionsBuilder = new DbContextOptionsBuilder<SystemDbContext>();
        optionsBuilder.UseNpgsql(connectionString, npgsql =>
        {
            // отдельная история миграций — параллельно истории приложения (ef_migrations_history)
            npgsql.MigrationsHistoryTable("__ef_migrations_history", SchemaName);
        });
        return optionsBuilder.Options;
    }

    protected override void OnModelCreating(ModelBuilder builder)
    {
        // None of the ToTable calls below names a schema, so this default places all of them in
        // "system".
        builder.HasDefaultSchema(SchemaName);

        builder.Entity<InstalledDatabase>(e =>
        {
            e.ToTable("databases");
            // The 32-character key length matches CopyOf, DatabaseBackupRecord.DatabaseKey and the
            // log Database column, so widening the key means widening those columns too.
            e.HasKey(x => x.Key);

            e.Property(x => x.Key).HasMaxLength(32);
            e.Property(x => x.Name).HasMaxLength(200);
            e.Property(x => x.Server).HasMaxLength(64);
            e.Property(x => x.DatabaseName).HasMaxLength(63);     // лимит идентификатора PostgreSQL
            e.Property(x => x.CreatedBy).HasMaxLength(100);
            e.Property(x => x.TestEmail).HasMaxLength(256);
            e.Property(x => x.CopyOf).HasMaxLength(32);
            e.Property(x => x.ArchivedBy).HasMaxLength(100);
            e.Property(x => x.Address).HasMaxLength(63);
            e.Property(x => x.MaintenanceMessage).HasMaxLength(500);
            e.Property(x => x.MaintenanceBy).HasMaxLength(100);
            e.Property(x => x.ServiceAccessBy).HasMaxLength(256);

            // Two registry rows cannot point at the same database on the same server; the same
            // DatabaseName on different Server tokens is allowed.
            e.HasIndex(x => new { x.Server, x.DatabaseName }).IsUnique();
            // PostgreSQL unique indexes treat NULLs as distinct by default, so any number of
            // databases may have no Address while non-null addresses must all differ.
            e.HasIndex(x => x.Address).IsUnique();
        });

        builder.Entity<DatabaseBackupRecord>(e =>
        {
            e.ToTable("database_backups");
            e.HasKey(x => x.Id);

            e.Property(x => x.DatabaseKey).HasMaxLength(32);
            e.Property(x => x.DatabaseTitle).HasMaxLength(200);
            e.Property(x => x.ServerDatabase).HasMaxLength(63);     // лимит идентификатора PostgreSQL
            e.Property(x => x.Reason).HasMaxLength(100);
            e.Property(x => x.FileName).HasMaxLength(200);
            e.Property(x => x.CreatedBy).HasMaxLength(100);

            // Supports listing backups by creation time; Id being UUIDv7 gives a similar order,
            // but this index serves queries on CreatedAt itself.
            e.HasIndex(x => x.CreatedAt);
        });

        // план резервных копий — единственная строка Id = 1 (снят лимит «одна БД = один план»)
        builder.Entity<BackupPlan>(e =>
        {
            // The check constraint lets the table hold at most one row, the one with Id 1.
            e.ToTable("backup_plan", t => t.HasCheckConstraint("ck_backup_plan_single", "\"Id\" = 1"));
            e.HasKey(x => x.Id);
            // Ids are not generated, so the caller must set Id = 1 itself; inserting an entity
            // left with the default Id of 0 fails ck_backup_plan_single.
            e.Property(x => x.Id).ValueGeneratedNever();
            // чувствительные поля (Password/AccessKey/Secret) шифруются в БД (v3 — Data Protection): ~2 КБ
            e.Property(x => x.Password).HasMaxLength(2000);
        });
        builder.Entity<BackupTarget>(e =>
        {
            e.ToTable("backup_targets");
            e.HasKey(x => x.Id);
            // The enum is stored as the member's name text, at most 16 characters, so renaming a
            // member leaves existing rows that no longer match any value.
            e.Property(x => x.Kind).HasConversion<string>().HasMaxLength(16);
            e.Property(x => x.Name).HasMaxLength(100);
            e.Property(x => x.Path).HasMaxLength(500);
            e.Property(x => x.Host).HasMaxLength(200);
            e.Property(x => x.UserName).HasMaxLength(200);
            e.Property(x => x.Endpoint).HasMaxLength(300);
            e.Property(x => x.Region).HasMaxLength(60);
            e.Property(x => x.Bucket).HasMaxLength(100);
            e.Property(x => x.AccessKey).HasMaxLength(200);
            e.Property(x => x.Secret).HasMaxLength(4000);      // шифруется в БД (v3), ~4 КБ
            e.Property(x => x.LastError).HasMaxLength(500);
        });
        builder.Entity<BackupRun>(e =>
        {
            e.ToTable("backup_runs");
            e.HasKey(x => x.Id);
            // Status is stored as enum name text in the same way as Kind, so member renames have
            // the same effect on existing runs.
            e.Property(x => x.Status).HasConversion<string>().HasMaxLength(16);
            e.Property(x => x.StartedBy).HasMaxLength(100);
            e.Property(x => x.FileName).HasMaxLength(200);
            e.Property(x => x.Error).HasMaxLength(1000);
            // Targets is kept as a PostgreSQL jsonb column rather than a separate table.
            e.Property(x => x.Targets).HasColumnType("jsonb");
            // Supports the run history ordered or filtered by start time.
            e.HasIndex(x => x.StartedAt);
        });

        builder.Entity<InstallationOperator>(e =>
        {
            e.ToTable("operators");
            e.HasKey(x => x.Id);
            e.Property(x => x.UserName).HasMaxLength(100);       // NormalizeUserName Identity — верхний регистр
            e.Property(x => x.PasswordHash).HasMaxLength(500);   // PBKDF2-хэш Identity v3 — 128 символов
            e.Property(x => x.SecurityStamp).HasMaxLength(64);
            // Uniqueness is exact on the stored text; names differing only in case collide only
            // because callers store the upper-case normalized form.
            e.HasIndex(x => x.UserName).IsUnique();
        });

        builder.Entity<SystemLogRecord>(e =>
        {
            e.ToTable("logs");
            e.HasKey(x => x.Id);
            // PostgreSQL generates the key through an identity column when no value is supplied,
            // while still accepting an explicit value.
            e.Property(x => x.Id).UseIdentityByDefaultColumn();

            // Level, Kind and SourceKind are stored as enum name strings of up to 16 characters,
            // so log filters compare text.
            e.Property(x => x.Level).HasConversion<string>().HasMaxLength(16);
            e.Property(x => x.Kind).HasConversion<string>().HasMaxLength(16);
            e.Property(x => x.SourceKind).HasConversion<string>().HasMaxLength(16);
            e.Property(x => x.Source).HasMaxLength(64);
            e.Property(x => x.Category).HasMaxLength(300);
            e.Property(x => x.Message).HasMaxLength(4000);
            e.Property(x => x.Template).HasMaxLength(1000);
            e.Property(x => x.MessageKey).HasMaxLength(200);
            e.Property(x => x.Arguments).HasMaxLength(2000);
            e.Property(x => x.Exception).HasMaxLength(16000);
            e.Property(x => x.Properties).HasMaxLength(8000);
            e.Property(x => x.UserName).HasMaxLength(256);
            e.Property(x => x.Database).HasMaxLength(32);
            e.Property(x => x.RequestId).HasMaxLength(100);
            e.Property(x => x.Path).HasMaxLength(500);
            e.Property(x => x.ClientAddress).HasMaxLength(64);
            e.Property(x => x.Link).HasMaxLength(500);

            e.HasIndex(x => x.At);
            // The composite indexes put a filter column first and At second, so a query filtering
            // by Kind, Level or Source and ordering by time can use one index.
            e.HasIndex(x => new { x.Kind, x.At });
            e.HasIndex(x => new { x.Level, x.At });
            e.HasIndex(x => new { x.Source, x.At });
            // Lets all log rows of one request be found by its RequestId.
            e.HasIndex(x => x.RequestId);
        });

        // бутстрап: поставка по зашитому ключу привязывается к установке
        builder.Entity<InstallationRecord>(e =>
        {
            // The same single-row rule as the backup plan: Id is never generated and the check
            // only admits Id 1.
            e.ToTable("installation", t => t.HasCheckConstraint("ck_installation_single", "\"Id\" = 1"));
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).ValueGeneratedNever();
            // The whole license text is stored inline, up to 65536 characters.
            e.Property(x => x.LicenseContent).HasMaxLength(65536);
            e.Property(x => x.LicenseInstalledBy).HasMaxLength(100);
            // адрес публикации — не секрет (в открытом листе идентификатора); шифруется только токен (ProtectedInstallationStore)
            e.Property(x => x.MaintenanceNote).HasMaxLength(500);
            e.Property(x => x.PgToolsPath).HasMaxLength(500);
            e.Property(x => x.MaintenanceBy).HasMaxLength(100);
            // секреты шифруются в БД (Данные системы v3, ProtectedInstallationStore): ~512/2900 → с запасом
            e.Property(x => x.TokenKey).HasMaxLength(2000);
            e.Property(x => x.PublisherServer).HasMaxLength(500);
            e.Property(x => x.PublisherToken).HasMaxLength(4000);
            e.Property(x => x.PublisherError).HasMaxLength(500);
            e.Property(x => x.HeartbeatError).HasMaxLength(500);
            e.Property(x => x.MailHost).HasMaxLength(256);
            e.Property(x => x.MailFrom).HasMaxLength(256);
            e.Property(x => x.MailFromName).HasMaxLength(200);
            // пара секретов (логин может быть email): шифруется в БД как остальные секреты (v3), ~2 КБ
            e.Property(x => x.MailUserName).HasMaxLength(2000);
            e.Property(x => x.MailPassword).HasMaxLength(2000);
            e.Property(x => x.SplashAnimation).HasMaxLength(40);
        });

        // ключи Data Protection — секрет, в открытом виде не хранится (Protect-шлюз)
        builder.Entity<DataProtectionKeyRecord>(e =>
        {
            e.ToTable("data_protection_keys");
            e.HasKey(x => x.Id);
            e.Property(x => x.KeyId).HasMaxLength(100);
            // Each Data Protection key id can appear in only one row.
            e.HasIndex(x => x.KeyId).IsUnique();
        });

        builder.Entity<SystemLogSettingsRecord>(e =>
        {
            e.ToTable("log_settings");
            e.HasKey(x => x.Id);
            // Id is supplied by the caller; unlike the plan and installation tables there is no
            // check constraint, so nothing in the model limits the table to a single row.
            e.Property(x => x.Id).ValueGeneratedNever();

            // The settings are a single JSON text of up to 8000 characters rather than separate
            // columns.
            e.Property(x => x.Json).HasMaxLength(8000);
            e.Property(x => x.UpdatedBy).HasMaxLength(256);
        });
    }
}
