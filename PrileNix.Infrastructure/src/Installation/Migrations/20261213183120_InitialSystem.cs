using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace PrileNix.Infrastructure.Installation.Migrations
{
    /// <inheritdoc />
    public partial class InitialSystem : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.EnsureSchema(
                name: "system");

            migrationBuilder.CreateTable(
                name: "backup_plan",
                schema: "system",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false),
                    Enabled = table.Column<bool>(type: "boolean", nullable: false),
                    MinuteOfDay = table.Column<int>(type: "integer", nullable: false),
                    IncludeFiles = table.Column<bool>(type: "boolean", nullable: false),
                    Password = table.Column<string>(type: "character varying(2000)", maxLength: 2000, nullable: true),
                    KeepDaily = table.Column<int>(type: "integer", nullable: false),
                    KeepWeekly = table.Column<int>(type: "integer", nullable: false),
                    LastScheduledOn = table.Column<DateOnly>(type: "date", nullable: true),
                    EnabledAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_backup_plan", x => x.Id);
                    table.CheckConstraint("ck_backup_plan_single", "\"Id\" = 1");
                });

            migrationBuilder.CreateTable(
                name: "backup_runs",
                schema: "system",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    StartedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    FinishedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    Status = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    StartedBy = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    Targets = table.Column<string>(type: "jsonb", nullable: false),
                    FileName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    Size = table.Column<long>(type: "bigint", nullable: false),
                    Databases = table.Column<int>(type: "integer", nullable: false),
                    Error = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_backup_runs", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "backup_targets",
                schema: "system",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    Kind = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    Enabled = table.Column<bool>(type: "boolean", nullable: false),
                    Path = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    Host = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    Port = table.Column<int>(type: "integer", nullable: true),
                    UserName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    Tls = table.Column<bool>(type: "boolean", nullable: false),
                    Endpoint = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
                    Region = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: true),
                    Bucket = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    AccessKey = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    PathStyle = table.Column<bool>(type: "boolean", nullable: false),
                    Secret = table.Column<string>(type: "character varying(4000)", maxLength: 4000, nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    LastSuccessAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    LastErrorAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    LastError = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_backup_targets", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "data_protection_keys",
                schema: "system",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    KeyId = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    Xml = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_data_protection_keys", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "database_backups",
                schema: "system",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    DatabaseKey = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    DatabaseTitle = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    ServerDatabase = table.Column<string>(type: "character varying(63)", maxLength: 63, nullable: false),
                    Reason = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    FileName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    Size = table.Column<long>(type: "bigint", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedBy = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_database_backups", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "databases",
                schema: "system",
                columns: table => new
                {
                    Key = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    Server = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    DatabaseName = table.Column<string>(type: "character varying(63)", maxLength: 63, nullable: false),
                    IsTest = table.Column<bool>(type: "boolean", nullable: false),
                    ScheduledJobs = table.Column<bool>(type: "boolean", nullable: false),
                    Position = table.Column<int>(type: "integer", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedBy = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    TestEmail = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    CopyOf = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    CopiedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    ArchivedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    ArchivedBy = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    Address = table.Column<string>(type: "character varying(63)", maxLength: 63, nullable: true),
                    Maintenance = table.Column<bool>(type: "boolean", nullable: false),
                    MaintenanceMessage = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    MaintenanceAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    MaintenanceBy = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    ServiceAccessUntil = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    ServiceAccessBy = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_databases", x => x.Key);
                });

            migrationBuilder.CreateTable(
                name: "installation",
                schema: "system",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false),
                    InstallationId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    LicenseContent = table.Column<string>(type: "character varying(65536)", maxLength: 65536, nullable: true),
                    LicenseInstalledAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    LicenseInstalledBy = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    MaintenanceFrom = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    MaintenanceUntil = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    MaintenanceNote = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    MaintenanceBy = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    PgToolsPath = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    TokenKey = table.Column<string>(type: "character varying(2000)", maxLength: 2000, nullable: true),
                    PublisherServer = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    PublisherToken = table.Column<string>(type: "character varying(4000)", maxLength: 4000, nullable: true),
                    PublisherConnectedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    PublisherCheckedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    PublisherSucceededAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    PublisherError = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    HeartbeatEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    HeartbeatSentAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    HeartbeatError = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    MailHost = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    MailPort = table.Column<int>(type: "integer", nullable: false),
                    MailStartTls = table.Column<bool>(type: "boolean", nullable: false),
                    MailFrom = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    MailFromName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    MailUserName = table.Column<string>(type: "character varying(2000)", maxLength: 2000, nullable: true),
                    MailPassword = table.Column<string>(type: "character varying(2000)", maxLength: 2000, nullable: true),
                    SplashAnimation = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_installation", x => x.Id);
                    table.CheckConstraint("ck_installation_single", "\"Id\" = 1");
                });

            migrationBuilder.CreateTable(
                name: "log_settings",
                schema: "system",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false),
                    Json = table.Column<string>(type: "character varying(8000)", maxLength: 8000, nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedBy = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_log_settings", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "logs",
                schema: "system",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    At = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    Level = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    Kind = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    SourceKind = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    Source = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    Category = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: false),
                    Template = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    Message = table.Column<string>(type: "character varying(4000)", maxLength: 4000, nullable: false),
                    MessageKey = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    Arguments = table.Column<string>(type: "character varying(2000)", maxLength: 2000, nullable: true),
                    Exception = table.Column<string>(type: "character varying(16000)", maxLength: 16000, nullable: true),
                    Properties = table.Column<string>(type: "character varying(8000)", maxLength: 8000, nullable: true),
                    UserId = table.Column<Guid>(type: "uuid", nullable: true),
                    UserName = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    Database = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    RequestId = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    Path = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    JobRunId = table.Column<Guid>(type: "uuid", nullable: true),
                    ClientAddress = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    Link = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    Repeated = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_logs", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "operators",
                schema: "system",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    UserName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    PasswordHash = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    SecurityStamp = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    FailedSignIns = table.Column<int>(type: "integer", nullable: false),
                    LockedUntil = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    LastSignInAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_operators", x => x.Id);
                });

            migrationBuilder.CreateIndex(
                name: "IX_backup_runs_StartedAt",
                schema: "system",
                table: "backup_runs",
                column: "StartedAt");

            migrationBuilder.CreateIndex(
                name: "IX_data_protection_keys_KeyId",
                schema: "system",
                table: "data_protection_keys",
                column: "KeyId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_database_backups_CreatedAt",
                schema: "system",
                table: "database_backups",
                column: "CreatedAt");

            migrationBuilder.CreateIndex(
                name: "IX_databases_Address",
                schema: "system",
                table: "databases",
                column: "Address",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_databases_Server_DatabaseName",
                schema: "system",
                table: "databases",
                columns: new[] { "Server", "DatabaseName" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_logs_At",
                schema: "system",
                table: "logs",
                column: "At");

            migrationBuilder.CreateIndex(
                name: "IX_logs_Kind_At",
                schema: "system",
                table: "logs",
                columns: new[] { "Kind", "At" });

            migrationBuilder.CreateIndex(
                name: "IX_logs_Level_At",
                schema: "system",
                table: "logs",
                columns: new[] { "Level", "At" });

            migrationBuilder.CreateIndex(
                name: "IX_logs_RequestId",
                schema: "system",
                table: "logs",
                column: "RequestId");

            migrationBuilder.CreateIndex(
                name: "IX_logs_Source_At",
                schema: "system",
                table: "logs",
                columns: new[] { "Source", "At" });

            migrationBuilder.CreateIndex(
                name: "IX_operators_UserName",
                schema: "system",
                table: "operators",
                column: "UserName",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "backup_plan",
                schema: "system");

            migrationBuilder.DropTable(
                name: "backup_runs",
                schema: "system");

            migrationBuilder.DropTable(
                name: "backup_targets",
                schema: "system");

            migrationBuilder.DropTable(
                name: "data_protection_keys",
                schema: "system");

            migrationBuilder.DropTable(
                name: "database_backups",
                schema: "system");

            migrationBuilder.DropTable(
                name: "databases",
                schema: "system");

            migrationBuilder.DropTable(
                name: "installation",
                schema: "system");

            migrationBuilder.DropTable(
                name: "log_settings",
                schema: "system");

            migrationBuilder.DropTable(
                name: "logs",
                schema: "system");

            migrationBuilder.DropTable(
                name: "operators",
                schema: "system");
        }
    }
}
