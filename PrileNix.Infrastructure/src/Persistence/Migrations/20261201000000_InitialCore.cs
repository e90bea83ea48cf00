/*
 * Builds the initial PostgreSQL schema named "core" and removes it again on rollback. Up first
 * ensures the schema exists. It then creates every table that has no foreign key: the user and
 * role store, reference lists, settings, documents, jobs, notifications, tokens and layouts. After
 * those come the tables whose foreign keys point at the role, user, dashboard and group tables,
 * and last the secondary and unique indexes. Down drops the tables in reverse dependency order, so
 * no table is dropped while another still references it. Foreign keys exist only where a
 * ForeignKey call declares one, and every one of them cascades deletes.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace PrileNix.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class InitialCore : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every CreateTable, CreateIndex and DropTable below names schema "core", so the
            // schema has to exist before the first table is created. Down drops tables but not the
            // schema, so after a rollback the empty "core" schema remains in the database.
            migrationBuilder.EnsureSchema(
                name: "core");

            // Role table keyed by a uuid. The column has no value-generation annotation, so the
            // database supplies no default and every insert must carry its own Id. NormalizedName
            // gets the unique RoleNameIndex further down. The 256-character limit on Name and
            // NormalizedName is enforced by PostgreSQL: a longer value raises an error instead of
            // being cut short.
            migrationBuilder.CreateTable(
                name: "AspNetRoles",
                schema: "core",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    NormalizedName = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    ConcurrencyStamp = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // AspNetRoleClaims, role_permissions and AspNetUserRoles reference this key
                    // with cascading deletes, so deleting one role removes all of its claims,
                    // permissions and user assignments in the same statement.
                    table.PrimaryKey("PK_AspNetRoles", x => x.Id);
                });

            // User table keyed by a uuid that the inserter supplies. UserName, NormalizedUserName,
            // Email and NormalizedEmail are capped at 256 characters. PhoneNumber,
            // PendingPhoneNumber, FirstName and LastName are unbounded text. LockoutEnd is stored
            // with time zone, so the moment is compared in UTC whatever the server's zone.
            // AccessFailedCount is a plain 32-bit integer with no check constraint.
            migrationBuilder.CreateTable(
                name: "AspNetUsers",
                schema: "core",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    FirstName = table.Column<string>(type: "text", nullable: true),
                    LastName = table.Column<string>(type: "text", nullable: true),
                    PendingPhoneNumber = table.Column<string>(type: "text", nullable: true),
                    UserName = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    NormalizedUserName = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    Email = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    NormalizedEmail = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    EmailConfirmed = table.Column<bool>(type: "boolean", nullable: false),
                    PasswordHash = table.Column<string>(type: "text", nullable: true),
                    SecurityStamp = table.Column<string>(type: "text", nullable: true),
                    ConcurrencyStamp = table.Column<string>(type: "text", nullable: true),
                    PhoneNumber = table.Column<string>(type: "text", nullable: true),
                    PhoneNumberConfirmed = table.Column<bool>(type: "boolean", nullable: false),
                    TwoFactorEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    LockoutEnd = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    LockoutEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    AccessFailedCount = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // Five tables cascade from this key: AspNetUserClaims, AspNetUserLogins,
                    // AspNetUserRoles, AspNetUserTokens and user_group_members. The token tables
                    // further up hold a UserId but declare no foreign key, so their rows are not
                    // removed when a user is deleted.
                    table.PrimaryKey("PK_AspNetUsers", x => x.Id);
                });

            // Bank accounts keyed by a caller-supplied uuid. Currency is free text with no foreign
            // key to currencies. The database places no limit on how many rows set IsDefault.
            // Order has no unique constraint either, so two accounts can share a position.
            migrationBuilder.CreateTable(
                name: "bank_accounts",
                schema: "core",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Number = table.Column<string>(type: "text", nullable: false),
                    BankName = table.Column<string>(type: "text", nullable: true),
                    Swift = table.Column<string>(type: "text", nullable: true),
                    Currency = table.Column<string>(type: "text", nullable: false),
                    IsDefault = table.Column<bool>(type: "boolean", nullable: false),
                    Order = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_bank_accounts", x => x.Id);
                });

            // Settings table keyed by a plain integer. Logo is stored inline as bytea, so the
            // image bytes travel with any query that selects that column. UpdatedAt is required
            // and has no database default, so every insert must set it.
            migrationBuilder.CreateTable(
                name: "company_settings",
                schema: "core",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Street = table.Column<string>(type: "text", nullable: true),
                    PostalCode = table.Column<string>(type: "text", nullable: true),
                    City = table.Column<string>(type: "text", nullable: true),
                    Country = table.Column<string>(type: "text", nullable: true),
                    TaxId = table.Column<string>(type: "text", nullable: true),
                    Email = table.Column<string>(type: "text", nullable: true),
                    Phone = table.Column<string>(type: "text", nullable: true),
                    DocumentFooter = table.Column<string>(type: "text", nullable: true),
                    Logo = table.Column<byte[]>(type: "bytea", nullable: true),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // This integer key has no identity annotation, unlike AspNetRoleClaims.Id, so
                    // PostgreSQL generates nothing for it and each inserted row must name its Id
                    // explicitly.
                    table.PrimaryKey("PK_company_settings", x => x.Id);
                });

            // Country reference list keyed by its text Code. Names is required text whose format
            // is decided by the code that reads it. Order and IsActive carry no constraints beyond
            // being non-null.
            migrationBuilder.CreateTable(
                name: "countries",
                schema: "core",
                columns: table => new
                {
                    Code = table.Column<string>(type: "text", nullable: false),
                    Alpha3 = table.Column<string>(type: "text", nullable: true),
                    Names = table.Column<string>(type: "text", nullable: false),
                    Order = table.Column<int>(type: "integer", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // The text key is compared exactly as stored, so codes that differ only in
                    // letter case are separate rows.
                    table.PrimaryKey("PK_countries", x => x.Code);
                });

            // Currency reference list keyed by Code. DecimalPlaces is an unconstrained integer. No
            // constraint stops several rows from having IsBase set, or all of them from having it
            // cleared.
            migrationBuilder.CreateTable(
                name: "currencies",
                schema: "core",
                columns: table => new
                {
                    Code = table.Column<string>(type: "text", nullable: false),
                    DecimalPlaces = table.Column<int>(type: "integer", nullable: false),
                    Symbol = table.Column<string>(type: "text", nullable: true),
                    IsBase = table.Column<bool>(type: "boolean", nullable: false),
                    Names = table.Column<string>(type: "text", nullable: false),
                    Order = table.Column<int>(type: "integer", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_currencies", x => x.Code);
                });

            // Field definitions keyed by uuid. The unique index created below on (EntityKey, Key)
            // allows each Key only once per EntityKey. Labels and Options are required text.
            // OwnerPlugin, Condition and Dictionary may be null.
            migrationBuilder.CreateTable(
                name: "custom_fields",
                schema: "core",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    EntityKey = table.Column<string>(type: "text", nullable: false),
                    Key = table.Column<string>(type: "text", nullable: false),
                    Labels = table.Column<string>(type: "text", nullable: false),
                    Type = table.Column<string>(type: "text", nullable: false),
                    Required = table.Column<bool>(type: "boolean", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    Order = table.Column<int>(type: "integer", nullable: false),
                    Options = table.Column<string>(type: "text", nullable: false),
                    OwnerPlugin = table.Column<string>(type: "text", nullable: true),
                    Condition = table.Column<string>(type: "text", nullable: true),
                    Dictionary = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_custom_fields", x => x.Id);
                });

            // Dashboards keyed by uuid. UpdatedBy is a bare uuid with no foreign key to
            // AspNetUsers, so deleting a user leaves the value in place. dashboard_groups cascades
            // from this table's Id.
            migrationBuilder.CreateTable(
                name: "dashboards",
                schema: "core",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    ForEveryone = table.Column<bool>(type: "boolean", nullable: false),
                    Order = table.Column<int>(type: "integer", nullable: false),
                    Layout = table.Column<string>(type: "text", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedBy = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_dashboards", x => x.Id);
                });

            // Calendar of named days off. The date itself is the key, so a second row for the same
            // date fails with a primary-key violation rather than adding a second name.
            migrationBuilder.CreateTable(
                name: "days_off",
                schema: "core",
                columns: table => new
                {
                    Date = table.Column<DateOnly>(type: "date", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    // Because the key is a date column, lookups and range scans by day use the
                    // primary-key index directly.
                    table.PrimaryKey("PK_days_off", x => x.Date);
                });

            // Keyed by Key alone, so a given key can be listed only once, together with the moment
            // it was recorded.
            migrationBuilder.CreateTable(
                name: "disabled_document_types",
                schema: "core",
                columns: table => new
                {
                    Key = table.Column<string>(type: "text", nullable: false),
                    DisabledAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_disabled_document_types", x => x.Key);
                });

            // Append-style history keyed by its own uuid. DocumentType and DocumentId are not
            // foreign keys, and they are not unique, so one document can have any number of
            // entries. The composite index created below supports fetching all entries for one
            // document.
            migrationBuilder.CreateTable(
                name: "document_history",
                schema: "core",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    DocumentType = table.Column<string>(type: "text", nullable: false),
                    DocumentId = table.Column<Guid>(type: "uuid", nullable: false),
                    Number = table.Column<string>(type: "text", nullable: false),
                    Action = table.Column<string>(type: "text", nullable: false),
                    At = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UserName = table.Column<string>(type: "text", nullable: true),
                    Note = table.Column<string>(type: "text", nullable: true),
                    Changes = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_document_history", x => x.Id);
                });

            // Boolean options keyed by type and option name. There is no foreign key to
            // document_types, so option rows can exist for keys that table does not contain.
            migrationBuilder.CreateTable(
                name: "document_type_options",
                schema: "core",
                columns: table => new
                {
                    TypeKey = table.Column<string>(type: "text", nullable: false),
                    OptionKey = table.Column<string>(type: "text", nullable: false),
                    Value = table.Column<bool>(type: "boolean", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // With the composite key, each (TypeKey, OptionKey) pair holds a single Value.
                    // Writing the same pair again has to update the existing row, because a second
                    // insert fails.
                    table.PrimaryKey("PK_document_type_options", x => new { x.TypeKey, x.OptionKey });
                });

            // Document type definitions keyed by Key. Symbol, Format and Period are required text.
            // Scope may be null.
            migrationBuilder.CreateTable(
                name: "document_types",
                schema: "core",
                columns: table => new
                {
                    Key = table.Column<string>(type: "text", nullable: false),
                    Symbol = table.Column<string>(type: "text", nullable: false),
                    Format = table.Column<string>(type: "text", nullable: false),
                    Period = table.Column<string>(type: "text", nullable: false),
                    Scope = table.Column<string>(type: "text", nullable: true),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_document_types", x => x.Key);
                });

            // Membership periods keyed by uuid. Country is not unique, so one country can have
            // several From/To ranges. To is nullable, which lets a range stay open-ended. No check
            // constraint requires From to be on or before To.
            migrationBuilder.CreateTable(
                name: "eu_countries",
                schema: "core",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Country = table.Column<string>(type: "text", nullable: false),
                    From = table.Column<DateOnly>(type: "date", nullable: false),
                    To = table.Column<DateOnly>(type: "date", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_eu_countries", x => x.Id);
                });

            // Daily rates keyed by uuid. The unique (Currency, Date) index below allows one rate
            // per currency per day: a second row for the same currency on the same date fails,
            // while a row for the next day succeeds. Rate is unconstrained numeric, so PostgreSQL
            // stores the decimal exactly as given, with no fixed scale or rounding.
            migrationBuilder.CreateTable(
                name: "exchange_rates",
                schema: "core",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Currency = table.Column<string>(type: "text", nullable: false),
                    Date = table.Column<DateOnly>(type: "date", nullable: false),
                    Rate = table.Column<decimal>(type: "numeric", nullable: false),
                    TableNumber = table.Column<string>(type: "text", nullable: true),
                    Source = table.Column<string>(type: "text", nullable: false),
                    Note = table.Column<string>(type: "text", nullable: true),
                    UserName = table.Column<string>(type: "text", nullable: true),
                    SavedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_exchange_rates", x => x.Id);
                });

            // Job execution records keyed by uuid. QueuedAt and NotBefore are required, while
            // StartedAt, FinishedAt and HeartbeatAt stay null until set. Attempt is a non-null
            // integer with no database default. Two indexes are created below: one on JobKey and
            // one on (Status, NotBefore).
            migrationBuilder.CreateTable(
                name: "job_runs",
                schema: "core",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    JobKey = table.Column<string>(type: "text", nullable: false),
                    Trigger = table.Column<string>(type: "text", nullable: false),
                    Status = table.Column<string>(type: "text", nullable: false),
                    QueuedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    NotBefore = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    StartedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    FinishedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    HeartbeatAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    Summary = table.Column<string>(type: "text", nullable: true),
                    Log = table.Column<string>(type: "text", nullable: true),
                    TriggeredBy = table.Column<Guid>(type: "uuid", nullable: true),
                    Instance = table.Column<string>(type: "text", nullable: true),
                    Attempt = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_job_runs", x => x.Id);
                });

            // One schedule row per JobKey. Parameters is jsonb, so PostgreSQL parses it on write
            // and rejects text that is not valid JSON. The text columns in other tables get no
            // such check. Cron and TimeZone are stored as plain text, and any validation happens
            // in the code that reads them.
            migrationBuilder.CreateTable(
                name: "job_schedules",
                schema: "core",
                columns: table => new
                {
                    JobKey = table.Column<string>(type: "text", nullable: false),
                    Cron = table.Column<string>(type: "text", nullable: false),
                    TimeZone = table.Column<string>(type: "text", nullable: false),
                    Enabled = table.Column<bool>(type: "boolean", nullable: false),
                    NextRunAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    Parameters = table.Column<string>(type: "jsonb", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_job_schedules", x => x.JobKey);
                });

            // Maps a list and a user to a chosen filter set. SetId has no foreign key to
            // list_filter_sets, so deleting a set leaves this row pointing at an Id that no longer
            // exists.
            migrationBuilder.CreateTable(
                name: "list_filter_defaults",
                schema: "core",
                columns: table => new
                {
                    ListKey = table.Column<string>(type: "text", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    SetId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key gives each user at most one default per list. Changing the
                    // default means updating SetId on the existing row.
                    table.PrimaryKey("PK_list_filter_defaults", x => new { x.ListKey, x.UserId });
                });

            // Saved filter sets keyed by uuid. UserId is nullable and has no foreign key. Nothing
            // at the database level limits how many rows per ListKey set IsCompanyDefault.
            migrationBuilder.CreateTable(
                name: "list_filter_sets",
                schema: "core",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ListKey = table.Column<string>(type: "text", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: true),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Values = table.Column<string>(type: "text", nullable: false),
                    IsCompanyDefault = table.Column<bool>(type: "boolean", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedBy = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_list_filter_sets", x => x.Id);
                });

            // Layouts keyed by uuid only. ListKey and UserId have no unique constraint, so the
            // database accepts several rows for the same list and user, including several where
            // UserId is null.
            migrationBuilder.CreateTable(
                name: "list_layouts",
                schema: "core",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ListKey = table.Column<string>(type: "text", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: true),
                    Layout = table.Column<string>(type: "text", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedBy = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_list_layouts", x => x.Id);
                });

            // Menu positions keyed by group Key. Position is not unique, so two groups can hold
            // the same position.
            migrationBuilder.CreateTable(
                name: "menu_group_order",
                schema: "core",
                columns: table => new
                {
                    Key = table.Column<string>(type: "text", nullable: false),
                    Position = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_menu_group_order", x => x.Key);
                });

            // Templates stored per key and per language. Subject and Body are required, while
            // ShortBody may be null.
            migrationBuilder.CreateTable(
                name: "notification_templates",
                schema: "core",
                columns: table => new
                {
                    Key = table.Column<string>(type: "text", nullable: false),
                    Language = table.Column<string>(type: "text", nullable: false),
                    Subject = table.Column<string>(type: "text", nullable: false),
                    Body = table.Column<string>(type: "text", nullable: false),
                    ShortBody = table.Column<string>(type: "text", nullable: true),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key allows one template per (Key, Language). Adding a language
                    // adds a row, and a second row for the same pair fails.
                    table.PrimaryKey("PK_notification_templates", x => new { x.Key, x.Language });
                });

            // Outgoing notification queue keyed by uuid. NextAttemptAt is required, so every row
            // carries a time when it is next eligible, and the (Status, NextAttemptAt) index below
            // serves lookups of due rows by status. SendAt and SentAt are nullable. Attempts is a
            // non-null integer. Template, UserId and CustomerId have no foreign keys.
            migrationBuilder.CreateTable(
                name: "notifications",
                schema: "core",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Template = table.Column<string>(type: "text", nullable: false),
                    Language = table.Column<string>(type: "text", nullable: false),
                    RecipientName = table.Column<string>(type: "text", nullable: true),
                    Email = table.Column<string>(type: "text", nullable: true),
                    Phone = table.Column<string>(type: "text", nullable: true),
                    UserId = table.Column<Guid>(type: "uuid", nullable: true),
                    CustomerId = table.Column<Guid>(type: "uuid", nullable: true),
                    PreferredChannel = table.Column<string>(type: "text", nullable: true),
                    OnlyPreferredChannel = table.Column<bool>(type: "boolean", nullable: false),
                    Subject = table.Column<string>(type: "text", nullable: false),
                    Body = table.Column<string>(type: "text", nullable: true),
                    ShortBody = table.Column<string>(type: "text", nullable: true),
                    Attachments = table.Column<string>(type: "text", nullable: false),
                    Reference = table.Column<string>(type: "text", nullable: true),
                    Status = table.Column<string>(type: "text", nullable: false),
                    Channel = table.Column<string>(type: "text", nullable: true),
                    Address = table.Column<string>(type: "text", nullable: true),
                    Attempts = table.Column<int>(type: "integer", nullable: false),
                    LastError = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    SendAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    NextAttemptAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    SentAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_notifications", x => x.Id);
                });

            // Named counters keyed by Key. Value and Issued are bigint, so each can reach
            // 9,223,372,036,854,775,807 before the column overflows.
            migrationBuilder.CreateTable(
                name: "number_sequences",
                schema: "core",
                columns: table => new
                {
                    Key = table.Column<string>(type: "text", nullable: false),
                    Value = table.Column<long>(type: "bigint", nullable: false),
                    Issued = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_number_sequences", x => x.Key);
                });

            // Payment method reference list keyed by Code, with the same Names, Order and IsActive
            // columns as the other reference lists in this migration.
            migrationBuilder.CreateTable(
                name: "payment_methods",
                schema: "core",
                columns: table => new
                {
                    Code = table.Column<string>(type: "text", nullable: false),
                    Kind = table.Column<string>(type: "text", nullable: false),
                    Names = table.Column<string>(type: "text", nullable: false),
                    Order = table.Column<int>(type: "integer", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_payment_methods", x => x.Code);
                });

            // Access tokens keyed by uuid. Only TokenHash is stored, never a raw token column, and
            // the unique index below lets a lookup by hash return at most one row. ExpiresAt is
            // required. RevokedAt and LastUsedAt are nullable. UserId has no foreign key, so these
            // rows outlive a deleted user.
            migrationBuilder.CreateTable(
                name: "personal_tokens",
                schema: "core",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    TokenHash = table.Column<string>(type: "text", nullable: false),
                    Prefix = table.Column<string>(type: "text", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    ExpiresAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    LastUsedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    RevokedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_personal_tokens", x => x.Id);
                });

            // Secrets keyed by settings key and secret name. ProtectedValue is required text.
            // UpdatedBy is text here, while several other tables store UpdatedBy as a uuid.
            migrationBuilder.CreateTable(
                name: "plugin_secrets",
                schema: "core",
                columns: table => new
                {
                    SettingsKey = table.Column<string>(type: "text", nullable: false),
                    SecretKey = table.Column<string>(type: "text", nullable: false),
                    ProtectedValue = table.Column<string>(type: "text", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedBy = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_plugin_secrets", x => new { x.SettingsKey, x.SecretKey });
                });

            // Settings per Key, with Values stored as jsonb so PostgreSQL rejects invalid JSON.
            // The xmin column is mapped to PostgreSQL's row-version system column of type xid and
            // is marked as the row version. EF Core therefore puts the value it last read into
            // each UPDATE's WHERE clause. If another write changed the row in between, no row
            // matches and the save fails with a concurrency exception instead of overwriting the
            // other write.
            migrationBuilder.CreateTable(
                name: "plugin_settings",
                schema: "core",
                columns: table => new
                {
                    Key = table.Column<string>(type: "text", nullable: false),
                    Values = table.Column<string>(type: "jsonb", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedBy = table.Column<string>(type: "text", nullable: true),
                    xmin = table.Column<uint>(type: "xid", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_plugin_settings", x => x.Key);
                });

            // One enabled flag per PluginId, with the time it was last changed.
            migrationBuilder.CreateTable(
                name: "plugin_states",
                schema: "core",
                columns: table => new
                {
                    PluginId = table.Column<string>(type: "text", nullable: false),
                    Enabled = table.Column<bool>(type: "boolean", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_plugin_states", x => x.PluginId);
                });

            // Settings per DefinitionKey. Engine may be null and Options is required text.
            migrationBuilder.CreateTable(
                name: "print_settings",
                schema: "core",
                columns: table => new
                {
                    DefinitionKey = table.Column<string>(type: "text", nullable: false),
                    Engine = table.Column<string>(type: "text", nullable: true),
                    Options = table.Column<string>(type: "text", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_print_settings", x => x.DefinitionKey);
                });

            // Template versions keyed by uuid. There is no unique constraint on DefinitionKey
            // together with Version, and none that limits how many rows per DefinitionKey set
            // IsActive. CreatedBy is a bare uuid with no foreign key.
            migrationBuilder.CreateTable(
                name: "print_templates",
                schema: "core",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    DefinitionKey = table.Column<string>(type: "text", nullable: false),
                    Engine = table.Column<string>(type: "text", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Content = table.Column<string>(type: "text", nullable: false),
                    Version = table.Column<int>(type: "integer", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedBy = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_print_templates", x => x.Id);
                });

            // Refresh tokens keyed by uuid. The unique index on TokenHash below means each hash
            // maps to a single row. UserId has no foreign key. RevokedAt stays null until it is
            // set.
            migrationBuilder.CreateTable(
                name: "refresh_tokens",
                schema: "core",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    TokenHash = table.Column<string>(type: "text", nullable: false),
                    ExpiresAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    RevokedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_refresh_tokens", x => x.Id);
                });

            // Device records keyed by uuid, with a unique TokenHash like the other token tables.
            // ExpiresAt is required, while Stamp and LastUsedAt may be null. UserId has no foreign
            // key.
            migrationBuilder.CreateTable(
                name: "trusted_devices",
                schema: "core",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    TokenHash = table.Column<string>(type: "text", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Stamp = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    LastUsedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    ExpiresAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_trusted_devices", x => x.Id);
                });

            // Key/value state keyed by uuid. UserId may be null, and neither Key nor (UserId, Key)
            // is unique, so the database accepts repeated keys.
            migrationBuilder.CreateTable(
                name: "ui_states",
                schema: "core",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: true),
                    Key = table.Column<string>(type: "text", nullable: false),
                    Value = table.Column<string>(type: "text", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ui_states", x => x.Id);
                });

            // Unit reference list keyed by Code. Precision is an unconstrained integer.
            migrationBuilder.CreateTable(
                name: "units",
                schema: "core",
                columns: table => new
                {
                    Code = table.Column<string>(type: "text", nullable: false),
                    Precision = table.Column<int>(type: "integer", nullable: false),
                    Names = table.Column<string>(type: "text", nullable: false),
                    Order = table.Column<int>(type: "integer", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_units", x => x.Code);
                });

            // Groups keyed by uuid. user_group_members cascades from this Id, but
            // dashboard_groups.GroupId and view_layouts.GroupId do not reference it.
            migrationBuilder.CreateTable(
                name: "user_groups",
                schema: "core",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Description = table.Column<string>(type: "text", nullable: true),
                    Priority = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_user_groups", x => x.Id);
                });

            // VAT rates keyed by Code, with Rate as exact numeric. ValidFrom and ValidTo are both
            // nullable, and no check requires ValidFrom to come before ValidTo.
            migrationBuilder.CreateTable(
                name: "vat_rates",
                schema: "core",
                columns: table => new
                {
                    Code = table.Column<string>(type: "text", nullable: false),
                    Rate = table.Column<decimal>(type: "numeric", nullable: false),
                    Kind = table.Column<string>(type: "text", nullable: false),
                    ExemptionBasis = table.Column<string>(type: "text", nullable: true),
                    ValidFrom = table.Column<DateOnly>(type: "date", nullable: true),
                    ValidTo = table.Column<DateOnly>(type: "date", nullable: true),
                    Names = table.Column<string>(type: "text", nullable: false),
                    Order = table.Column<int>(type: "integer", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_vat_rates", x => x.Code);
                });

            // Form layouts keyed by uuid. GroupId, UserId and UpdatedBy are nullable uuids with no
            // foreign keys, and (FormKey, GroupId, UserId) is not unique.
            migrationBuilder.CreateTable(
                name: "view_layouts",
                schema: "core",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    FormKey = table.Column<string>(type: "text", nullable: false),
                    GroupId = table.Column<Guid>(type: "uuid", nullable: true),
                    UserId = table.Column<Guid>(type: "uuid", nullable: true),
                    Layout = table.Column<string>(type: "text", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedBy = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_view_layouts", x => x.Id);
                });

            // This table is created only after AspNetRoles because its foreign key needs the
            // referenced table to exist. Its integer Id is an identity column generated by
            // default. An insert that omits Id gets the next value, while an explicit Id is
            // accepted without advancing the counter. For example, rows inserted as 1, 2 and 3
            // followed by an explicit 4 make the next generated value 4, which collides.
            migrationBuilder.CreateTable(
                name: "AspNetRoleClaims",
                schema: "core",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    RoleId = table.Column<Guid>(type: "uuid", nullable: false),
                    ClaimType = table.Column<string>(type: "text", nullable: true),
                    ClaimValue = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AspNetRoleClaims", x => x.Id);
                    // Cascade means deleting a role deletes its claims. PostgreSQL does not index
                    // foreign-key columns on its own, so IX_AspNetRoleClaims_RoleId is added below
                    // to serve that cascade and lookups by role.
                    table.ForeignKey(
                        name: "FK_AspNetRoleClaims_AspNetRoles_RoleId",
                        column: x => x.RoleId,
                        principalSchema: "core",
                        principalTable: "AspNetRoles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Permissions per role, stored as plain text names.
            migrationBuilder.CreateTable(
                name: "role_permissions",
                schema: "core",
                columns: table => new
                {
                    RoleId = table.Column<Guid>(type: "uuid", nullable: false),
                    Permission = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key stops the same permission from being granted twice to one
                    // role. Because RoleId leads the key, the key's index already serves lookups
                    // and cascades by role, and no separate RoleId index is created.
                    table.PrimaryKey("PK_role_permissions", x => new { x.RoleId, x.Permission });
                    table.ForeignKey(
                        name: "FK_role_permissions_AspNetRoles_RoleId",
                        column: x => x.RoleId,
                        principalSchema: "core",
                        principalTable: "AspNetRoles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Same identity-by-default integer Id as AspNetRoleClaims, with a cascading foreign
            // key to AspNetUsers. UserId gets its own index below.
            migrationBuilder.CreateTable(
                name: "AspNetUserClaims",
                schema: "core",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    ClaimType = table.Column<string>(type: "text", nullable: true),
                    ClaimValue = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AspNetUserClaims", x => x.Id);
                    table.ForeignKey(
                        name: "FK_AspNetUserClaims_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalSchema: "core",
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // External logins keyed by provider and provider key.
            migrationBuilder.CreateTable(
                name: "AspNetUserLogins",
                schema: "core",
                columns: table => new
                {
                    LoginProvider = table.Column<string>(type: "text", nullable: false),
                    ProviderKey = table.Column<string>(type: "text", nullable: false),
                    ProviderDisplayName = table.Column<string>(type: "text", nullable: true),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // Because this pair is the key, a given external login belongs to exactly one
                    // user. UserId is not the leading column, so IX_AspNetUserLogins_UserId is
                    // created below for lookups and cascades by user.
                    table.PrimaryKey("PK_AspNetUserLogins", x => new { x.LoginProvider, x.ProviderKey });
                    table.ForeignKey(
                        name: "FK_AspNetUserLogins_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalSchema: "core",
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Join table between users and roles. The composite key (UserId, RoleId) stops a user
            // from holding the same role twice. Deleting either side removes the link.
            migrationBuilder.CreateTable(
                name: "AspNetUserRoles",
                schema: "core",
                columns: table => new
                {
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    RoleId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AspNetUserRoles", x => new { x.UserId, x.RoleId });
                    table.ForeignKey(
                        name: "FK_AspNetUserRoles_AspNetRoles_RoleId",
                        column: x => x.RoleId,
                        principalSchema: "core",
                        principalTable: "AspNetRoles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // The key leads with UserId, so lookups by user use it directly. Lookups and
                    // cascades by RoleId rely on IX_AspNetUserRoles_RoleId created below.
                    table.ForeignKey(
                        name: "FK_AspNetUserRoles_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalSchema: "core",
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The three-part key allows one Value per user, provider and name. UserId leads the
            // key, so no extra UserId index is needed.
            migrationBuilder.CreateTable(
                name: "AspNetUserTokens",
                schema: "core",
                columns: table => new
                {
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    LoginProvider = table.Column<string>(type: "text", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Value = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AspNetUserTokens", x => new { x.UserId, x.LoginProvider, x.Name });
                    table.ForeignKey(
                        name: "FK_AspNetUserTokens_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalSchema: "core",
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Links dashboards to groups. Only DashboardId has a foreign key, so deleting a
            // dashboard removes its links, but deleting a user group does not, and GroupId may
            // refer to a group that no longer exists.
            migrationBuilder.CreateTable(
                name: "dashboard_groups",
                schema: "core",
                columns: table => new
                {
                    DashboardId = table.Column<Guid>(type: "uuid", nullable: false),
                    GroupId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_dashboard_groups", x => new { x.DashboardId, x.GroupId });
                    table.ForeignKey(
                        name: "FK_dashboard_groups_dashboards_DashboardId",
                        column: x => x.DashboardId,
                        principalSchema: "core",
                        principalTable: "dashboards",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Group membership with cascading foreign keys on both sides, so deleting either the
            // user or the group removes the membership row.
            migrationBuilder.CreateTable(
                name: "user_group_members",
                schema: "core",
                columns: table => new
                {
                    GroupId = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_user_group_members", x => new { x.GroupId, x.UserId });
                    table.ForeignKey(
                        name: "FK_user_group_members_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalSchema: "core",
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // The key leads with GroupId, which covers member lookups per group. The
                    // reverse lookup, groups for a user, uses IX_user_group_members_UserId below.
                    table.ForeignKey(
                        name: "FK_user_group_members_user_groups_GroupId",
                        column: x => x.GroupId,
                        principalSchema: "core",
                        principalTable: "user_groups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Indexes are created after all tables exist. This one covers RoleId, which is not the
            // leading column of any key on AspNetRoleClaims.
            migrationBuilder.CreateIndex(
                name: "IX_AspNetRoleClaims_RoleId",
                schema: "core",
                table: "AspNetRoleClaims",
                column: "RoleId");

            // Unique on NormalizedName. PostgreSQL treats nulls as distinct in unique indexes, so
            // several roles may leave NormalizedName null, but two non-null equal values are
            // rejected.
            migrationBuilder.CreateIndex(
                name: "RoleNameIndex",
                schema: "core",
                table: "AspNetRoles",
                column: "NormalizedName",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_AspNetUserClaims_UserId",
                schema: "core",
                table: "AspNetUserClaims",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_AspNetUserLogins_UserId",
                schema: "core",
                table: "AspNetUserLogins",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_AspNetUserRoles_RoleId",
                schema: "core",
                table: "AspNetUserRoles",
                column: "RoleId");

            // Not unique, so the database allows two users to share the same NormalizedEmail. Only
            // user names are unique.
            migrationBuilder.CreateIndex(
                name: "EmailIndex",
                schema: "core",
                table: "AspNetUsers",
                column: "NormalizedEmail");

            // Unique on NormalizedUserName, with the same null handling as RoleNameIndex: a
            // repeated non-null value fails the insert.
            migrationBuilder.CreateIndex(
                name: "UserNameIndex",
                schema: "core",
                table: "AspNetUsers",
                column: "NormalizedUserName",
                unique: true);

            // Column order makes EntityKey the leading column, so the index also serves lookups of
            // all fields for one EntityKey.
            migrationBuilder.CreateIndex(
                name: "IX_custom_fields_EntityKey_Key",
                schema: "core",
                table: "custom_fields",
                columns: new[] { "EntityKey", "Key" },
                unique: true);

            // Not unique, because one document collects many history rows. Lookups that filter by
            // DocumentType, or by DocumentType and DocumentId, can use it.
            migrationBuilder.CreateIndex(
                name: "IX_document_history_DocumentType_DocumentId",
                schema: "core",
                table: "document_history",
                columns: new[] { "DocumentType", "DocumentId" });

            // This is the rule that keeps one rate per currency per date. Inserting a rate for an
            // existing pair raises a unique violation.
            migrationBuilder.CreateIndex(
                name: "IX_exchange_rates_Currency_Date",
                schema: "core",
                table: "exchange_rates",
                columns: new[] { "Currency", "Date" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_job_runs_JobKey",
                schema: "core",
                table: "job_runs",
                column: "JobKey");

            // Status comes first, so a query with an equality on Status and a range on NotBefore
            // reads a contiguous slice of the index. A filter on NotBefore alone cannot use it
            // that way.
            migrationBuilder.CreateIndex(
                name: "IX_job_runs_Status_NotBefore",
                schema: "core",
                table: "job_runs",
                columns: new[] { "Status", "NotBefore" });

            // Same shape as the job_runs index: an equality on Status followed by a range on
            // NextAttemptAt.
            migrationBuilder.CreateIndex(
                name: "IX_notifications_Status_NextAttemptAt",
                schema: "core",
                table: "notifications",
                columns: new[] { "Status", "NextAttemptAt" });

            // Unique hash lookups, repeated below for refresh_tokens and trusted_devices. A
            // duplicate hash in any of these tables makes the insert fail.
            migrationBuilder.CreateIndex(
                name: "IX_personal_tokens_TokenHash",
                schema: "core",
                table: "personal_tokens",
                column: "TokenHash",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_refresh_tokens_TokenHash",
                schema: "core",
                table: "refresh_tokens",
                column: "TokenHash",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_trusted_devices_TokenHash",
                schema: "core",
                table: "trusted_devices",
                column: "TokenHash",
                unique: true);

            // Supports finding a user's groups and cascading from AspNetUsers, since the primary
            // key leads with GroupId.
            migrationBuilder.CreateIndex(
                name: "IX_user_group_members_UserId",
                schema: "core",
                table: "user_group_members",
                column: "UserId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables are dropped dependents first. The tables referenced by foreign keys, namely
            // dashboards, AspNetRoles, AspNetUsers and user_groups, come last, once nothing points
            // at them any more. Dropping a table also drops its indexes and constraints, so no
            // DropIndex calls are needed.
            migrationBuilder.DropTable(
                name: "AspNetRoleClaims",
                schema: "core");

            migrationBuilder.DropTable(
                name: "AspNetUserClaims",
                schema: "core");

            migrationBuilder.DropTable(
                name: "AspNetUserLogins",
                schema: "core");

            migrationBuilder.DropTable(
                name: "AspNetUserRoles",
                schema: "core");

            migrationBuilder.DropTable(
                name: "AspNetUserTokens",
                schema: "core");

            migrationBuilder.DropTable(
                name: "bank_accounts",
                schema: "core");

            migrationBuilder.DropTable(
                name: "company_settings",
                schema: "core");

            migrationBuilder.DropTable(
                name: "countries",
                schema: "core");

            migrationBuilder.DropTable(
                name: "currencies",
                schema: "core");

            migrationBuilder.DropTable(
                name: "custom_fields",
                schema: "core");

            // Removed here so that dashboards, which it references, can be dropped further down.
            migrationBuilder.DropTable(
                name: "dashboard_groups",
                schema: "core");

            migrationBuilder.DropTable(
                name: "days_off",
                schema: "core");

            migrationBuilder.DropTable(
                name: "disabled_document_types",
                schema: "core");

            migrationBuilder.DropTable(
                name: "document_history",
                schema: "core");

            migrationBuilder.DropTable(
                name: "document_type_options",
                schema: "core");

            migrationBuilder.DropTable(
                name: "document_types",
                schema: "core");

            migrationBuilder.DropTable(
                name: "eu_countries",
                schema: "core");

            migrationBuilder.DropTable(
                name: "exchange_rates",
                schema: "core");

            migrationBuilder.DropTable(
                name: "job_runs",
                schema: "core");

            migrationBuilder.DropTable(
                name: "job_schedules",
                schema: "core");

            migrationBuilder.DropTable(
                name: "list_filter_defaults",
                schema: "core");

            migrationBuilder.DropTable(
                name: "list_filter_sets",
                schema: "core");

            migrationBuilder.DropTable(
                name: "list_layouts",
                schema: "core");

            migrationBuilder.DropTable(
                name: "menu_group_order",
                schema: "core");

            migrationBuilder.DropTable(
                name: "notification_templates",
                schema: "core");

            migrationBuilder.DropTable(
                name: "notifications",
                schema: "core");

            migrationBuilder.DropTable(
                name: "number_sequences",
                schema: "core");

            migrationBuilder.DropTable(
                name: "payment_methods",
                schema: "core");

            migrationBuilder.DropTable(
                name: "personal_tokens",
                schema: "core");

            migrationBuilder.DropTable(
                name: "plugin_secrets",
                schema: "core");

            migrationBuilder.DropTable(
                name: "plugin_settings",
                schema: "core");

            migrationBuilder.DropTable(
                name: "plugin_states",
                schema: "core");

            migrationBuilder.DropTable(
                name: "print_settings",
                schema: "core");

            migrationBuilder.DropTable(
                name: "print_templates",
                schema: "core");

            migrationBuilder.DropTable(
                name: "refresh_tokens",
                schema: "core");

            // Must go before AspNetRoles because of its foreign key on RoleId.
            migrationBuilder.DropTable(
                name: "role_permissions",
                schema: "core");

            migrationBuilder.DropTable(
                name: "trusted_devices",
                schema: "core");

            migrationBuilder.DropTable(
                name: "ui_states",
                schema: "core");

            migrationBuilder.DropTable(
                name: "units",
                schema: "core");

            // Must go before both AspNetUsers and user_groups, because it references both.
            migrationBuilder.DropTable(
                name: "user_group_members",
                schema: "core");

            migrationBuilder.DropTable(
                name: "vat_rates",
                schema: "core");

            migrationBuilder.DropTable(
                name: "view_layouts",
                schema: "core");

            // Only dashboard_groups referenced this table, and it was dropped above.
            migrationBuilder.DropTable(
                name: "dashboards",
                schema: "core");

            // AspNetRoleClaims, AspNetUserRoles and role_permissions, which referenced this table,
            // are already gone.
            migrationBuilder.DropTable(
                name: "AspNetRoles",
                schema: "core");

            // All five tables with foreign keys to users have been dropped by this point.
            migrationBuilder.DropTable(
                name: "AspNetUsers",
                schema: "core");

            // Last table. The "core" schema created by EnsureSchema is left in place.
            migrationBuilder.DropTable(
                name: "user_groups",
                schema: "core");
        }
    }
}
