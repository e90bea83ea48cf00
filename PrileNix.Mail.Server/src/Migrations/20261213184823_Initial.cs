/*
 * Creates the PostgreSQL schema "mail" with the tables of the mail module (accounts, their access
 * rows and folders, messages with attachments, links and categories, drafts and per-user
 * settings), seeds six categories and adds the lookup indexes. Up creates each referenced table
 * before the tables whose foreign keys point at it, and Down drops them in the opposite dependency
 * order, so each step finds the tables it needs. Deletes cascade down one chain: account to
 * folders and access rows, folder to messages, message to attachments, links and category
 * assignments. Several reference columns carry no foreign key and are left untouched by these
 * cascades.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace PrileNix.Mail.Server.Migrations
{
    /// <inheritdoc />
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Runs first because every table below is created with schema "mail"; with the Npgsql
            // provider this emits CREATE SCHEMA IF NOT EXISTS, so an existing schema is left as it
            // is.
            migrationBuilder.EnsureSchema(
                name: "mail");

            // Root of the cascade chain: deleting an account row removes its folders and
            // account_access rows, and through the folders its messages and everything hanging off
            // them. OwnerUserId is nullable and has no foreign key; it is only indexed further
            // down.
            migrationBuilder.CreateTable(
                name: "accounts",
                schema: "mail",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Kind = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    OwnerUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    Name = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    Email = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    DisplayName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    ImapHost = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    ImapPort = table.Column<int>(type: "integer", nullable: false),
                    ImapSecurity = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    SmtpHost = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    SmtpPort = table.Column<int>(type: "integer", nullable: false),
                    SmtpSecurity = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    ProtectedUserName = table.Column<string>(type: "character varying(2000)", maxLength: 2000, nullable: true),
                    ProtectedPassword = table.Column<string>(type: "character varying(2000)", maxLength: 2000, nullable: true),
                    Signature = table.Column<string>(type: "character varying(4000)", maxLength: 4000, nullable: true),
                    ForNotifications = table.Column<bool>(type: "boolean", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    LastSyncAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    LastError = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // Only a primary key here, because accounts references no other table and must
                    // exist before account_access and folders can point at it.
                    table.PrimaryKey("PK_accounts", x => x.Id);
                });

            // Color holds at most 7 characters, which fits a "#rrggbb" value such as the seeded
            // "#dc2626". Order is a plain integer column with no unique index, so two categories
            // may share a position.
            migrationBuilder.CreateTable(
                name: "categories",
                schema: "mail",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    Color = table.Column<string>(type: "character varying(7)", maxLength: 7, nullable: false),
                    Order = table.Column<int>(type: "integer", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_categories", x => x.Id);
                });

            // Prints and Links are stored as jsonb documents rather than child tables.
            // ReplyToMessageId and AccountId are nullable and have no foreign key, so deleting the
            // message or account they name leaves the draft row and its stored id unchanged.
            migrationBuilder.CreateTable(
                name: "drafts",
                schema: "mail",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    To = table.Column<string>(type: "character varying(20000)", maxLength: 20000, nullable: false),
                    Cc = table.Column<string>(type: "character varying(20000)", maxLength: 20000, nullable: true),
                    Subject = table.Column<string>(type: "character varying(2000)", maxLength: 2000, nullable: true),
                    Body = table.Column<string>(type: "text", maxLength: 256, nullable: false),
                    Prints = table.Column<string>(type: "jsonb", maxLength: 256, nullable: false),
                    Links = table.Column<string>(type: "jsonb", maxLength: 256, nullable: false),
                    ReplyToMessageId = table.Column<Guid>(type: "uuid", nullable: true),
                    AccountId = table.Column<Guid>(type: "uuid", nullable: true),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_drafts", x => x.Id);
                });

            // Keyed by UserId alone, so a user has at most one settings row; a second insert for
            // the same user fails on the primary key.
            migrationBuilder.CreateTable(
                name: "user_settings",
                schema: "mail",
                columns: table => new
                {
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Signature = table.Column<string>(type: "character varying(4000)", maxLength: 4000, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_user_settings", x => x.UserId);
                });

            // UserId and GroupId are both nullable and nothing here requires exactly one of them;
            // both are indexed below so access can be looked up from either side.
            migrationBuilder.CreateTable(
                name: "account_access",
                schema: "mail",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    AccountId = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: true),
                    GroupId = table.Column<Guid>(type: "uuid", nullable: true),
                    CanSend = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_account_access", x => x.Id);
                    // Cascade delete: removing an account also removes every access row granted on
                    // it.
                    table.ForeignKey(
                        name: "FK_account_access_accounts_AccountId",
                        column: x => x.AccountId,
                        principalSchema: "mail",
                        principalTable: "accounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // UidValidity and Complete are per-folder sync state kept next to the folder. The
            // unique index on (AccountId, Path) further down allows one folder row per path within
            // an account.
            migrationBuilder.CreateTable(
                name: "folders",
                schema: "mail",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    AccountId = table.Column<Guid>(type: "uuid", nullable: false),
                    Path = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: false),
                    Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    Kind = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    UidValidity = table.Column<long>(type: "bigint", nullable: false),
                    Complete = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_folders", x => x.Id);
                    // Cascade delete from accounts, so a folder cannot outlive its account.
                    table.ForeignKey(
                        name: "FK_folders_accounts_AccountId",
                        column: x => x.AccountId,
                        principalSchema: "mail",
                        principalTable: "accounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Uid is nullable and unique per folder only when set (see the filtered index below).
            // FlagsChanged and PendingDelete hold local changes waiting for sync: the bulk Apply
            // method sets FlagsChanged on read and flag changes and sets PendingDelete instead of
            // deleting the row. AssignedUserId becomes null on unassign. TargetFolderId has no
            // foreign key.
            migrationBuilder.CreateTable(
                name: "messages",
                schema: "mail",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    AccountId = table.Column<Guid>(type: "uuid", nullable: false),
                    FolderId = table.Column<Guid>(type: "uuid", nullable: false),
                    Uid = table.Column<long>(type: "bigint", nullable: true),
                    MessageId = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    InReplyTo = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    ThreadKey = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    Subject = table.Column<string>(type: "character varying(2000)", maxLength: 2000, nullable: false),
                    FromAddress = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: false),
                    FromName = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    To = table.Column<string>(type: "character varying(20000)", maxLength: 20000, nullable: false),
                    Cc = table.Column<string>(type: "character varying(20000)", maxLength: 20000, nullable: true),
                    Date = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    Snippet = table.Column<string>(type: "character varying(400)", maxLength: 400, nullable: false),
                    SearchText = table.Column<string>(type: "text", maxLength: 256, nullable: false),
                    TextBody = table.Column<string>(type: "text", maxLength: 256, nullable: true),
                    HtmlBody = table.Column<string>(type: "text", maxLength: 256, nullable: true),
                    Seen = table.Column<bool>(type: "boolean", nullable: false),
                    Flagged = table.Column<bool>(type: "boolean", nullable: false),
                    FlagsChanged = table.Column<bool>(type: "boolean", nullable: false),
                    Outgoing = table.Column<bool>(type: "boolean", nullable: false),
                    DeletedOnServer = table.Column<bool>(type: "boolean", nullable: false),
                    TargetFolderId = table.Column<Guid>(type: "uuid", nullable: true),
                    PendingDelete = table.Column<bool>(type: "boolean", nullable: false),
                    HasAttachments = table.Column<bool>(type: "boolean", nullable: false),
                    AssignedUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    WaitingForReply = table.Column<bool>(type: "boolean", nullable: false),
                    StoredAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_messages", x => x.Id);
                    // The only foreign key on messages goes to folders; AccountId is indexed but
                    // not constrained, so messages disappear with an account only through the
                    // folder cascade.
                    table.ForeignKey(
                        name: "FK_messages_folders_FolderId",
                        column: x => x.FolderId,
                        principalSchema: "mail",
                        principalTable: "folders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // StoredName is a separate column from FileName, so the stored name is not taken from
            // the name the sender chose; ContentId is nullable and left empty when the part has
            // none.
            migrationBuilder.CreateTable(
                name: "attachments",
                schema: "mail",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    MessageId = table.Column<Guid>(type: "uuid", nullable: false),
                    FileName = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: false),
                    ContentType = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    Size = table.Column<long>(type: "bigint", nullable: false),
                    StoredName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    ContentId = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_attachments", x => x.Id);
                    table.ForeignKey(
                        name: "FK_attachments_messages_MessageId",
                        column: x => x.MessageId,
                        principalSchema: "mail",
                        principalTable: "messages",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // A link ties a message to an outside record named by Kind and TargetId; TargetId has
            // no foreign key because Kind decides which table it points into.
            migrationBuilder.CreateTable(
                name: "links",
                schema: "mail",
                columns: table => new
                {
                    MessageId = table.Column<Guid>(type: "uuid", nullable: false),
                    Kind = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    TargetId = table.Column<Guid>(type: "uuid", nullable: false),
                    Title = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: false),
                    Manual = table.Column<bool>(type: "boolean", nullable: false),
                    Excluded = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // Composite key: the same target under the same kind can be linked to a
                    // message only once. For example (M, "customer", C) twice is rejected, while
                    // (M, "document", C) is accepted alongside it.
                    table.PrimaryKey("PK_links", x => new { x.MessageId, x.Kind, x.TargetId });
                    table.ForeignKey(
                        name: "FK_links_messages_MessageId",
                        column: x => x.MessageId,
                        principalSchema: "mail",
                        principalTable: "messages",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Join table between messages and categories; the composite key stops a category from
            // being assigned twice to the same message.
            migrationBuilder.CreateTable(
                name: "message_categories",
                schema: "mail",
                columns: table => new
                {
                    MessageId = table.Column<Guid>(type: "uuid", nullable: false),
                    CategoryId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // Cascade from categories: deleting a category removes only its assignments,
                    // never the messages themselves.
                    table.PrimaryKey("PK_message_categories", x => new { x.MessageId, x.CategoryId });
                    table.ForeignKey(
                        name: "FK_message_categories_categories_CategoryId",
                        column: x => x.CategoryId,
                        principalSchema: "mail",
                        principalTable: "categories",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_message_categories_messages_MessageId",
                        column: x => x.MessageId,
                        principalSchema: "mail",
                        principalTable: "messages",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Values in each row follow the columns array (Id, Color, IsActive, Name, Order), not
            // the order of the table definition, so the second value of each row is the color. The
            // object[,] here is the multidimensional array that the CA1814 suppression at the top
            // covers.
            migrationBuilder.InsertData(
                schema: "mail",
                table: "categories",
                columns: new[] { "Id", "Color", "IsActive", "Name", "Order" },
                values: new object[,]
                {
                    { new Guid("0193a000-0000-7000-8000-000000000001"), "#dc2626", true, "Pilne", 1 },
                    { new Guid("0193a000-0000-7000-8000-000000000002"), "#ea580c", true, "Do zapłaty", 2 },
                    { new Guid("0193a000-0000-7000-8000-000000000003"), "#ca8a04", true, "Oczekuje", 3 },
                    { new Guid("0193a000-0000-7000-8000-000000000004"), "#16a34a", true, "Załatwione", 4 },
                    { new Guid("0193a000-0000-7000-8000-000000000005"), "#2563eb", true, "Oferta", 5 },
                    { new Guid("0193a000-0000-7000-8000-000000000006"), "#9333ea", true, "Reklamacja", 6 }
                });

            // The account_access indexes serve lookups by account, by group and by user; none of
            // them is unique, so a user or group can hold several rows for the same account.
            migrationBuilder.CreateIndex(
                name: "IX_account_access_AccountId",
                schema: "mail",
                table: "account_access",
                column: "AccountId");

            migrationBuilder.CreateIndex(
                name: "IX_account_access_GroupId",
                schema: "mail",
                table: "account_access",
                column: "GroupId");

            migrationBuilder.CreateIndex(
                name: "IX_account_access_UserId",
                schema: "mail",
                table: "account_access",
                column: "UserId");

            // Non-unique, so one user may own several accounts, and rows with a null owner are
            // indexed as well.
            migrationBuilder.CreateIndex(
                name: "IX_accounts_OwnerUserId",
                schema: "mail",
                table: "accounts",
                column: "OwnerUserId");

            migrationBuilder.CreateIndex(
                name: "IX_attachments_MessageId",
                schema: "mail",
                table: "attachments",
                column: "MessageId");

            migrationBuilder.CreateIndex(
                name: "IX_drafts_UserId",
                schema: "mail",
                table: "drafts",
                column: "UserId");

            // Unique per account and path: a second folder with the same path in the same account
            // is rejected, while the same path under another account is allowed.
            migrationBuilder.CreateIndex(
                name: "IX_folders_AccountId_Path",
                schema: "mail",
                table: "folders",
                columns: new[] { "AccountId", "Path" },
                unique: true);

            // Reverse lookup from an outside record to its messages: given Kind and TargetId, this
            // finds the link rows without scanning by MessageId first.
            migrationBuilder.CreateIndex(
                name: "IX_links_Kind_TargetId",
                schema: "mail",
                table: "links",
                columns: new[] { "Kind", "TargetId" });

            migrationBuilder.CreateIndex(
                name: "IX_message_categories_CategoryId",
                schema: "mail",
                table: "message_categories",
                column: "CategoryId");

            migrationBuilder.CreateIndex(
                name: "IX_messages_AccountId_Date",
                schema: "mail",
                table: "messages",
                columns: new[] { "AccountId", "Date" });

            migrationBuilder.CreateIndex(
                name: "IX_messages_FolderId_Date",
                schema: "mail",
                table: "messages",
                columns: new[] { "FolderId", "Date" });

            // The filter makes uniqueness apply only to rows with a Uid. Two rows in folder F with
            // Uid 5 are rejected, but any number of rows in F with a null Uid are accepted.
            migrationBuilder.CreateIndex(
                name: "IX_messages_FolderId_Uid",
                schema: "mail",
                table: "messages",
                columns: new[] { "FolderId", "Uid" },
                unique: true,
                filter: "\"Uid\" IS NOT NULL");

            // Non-unique, so several stored rows may carry the same MessageId header value, for
            // instance copies of one message in different folders.
            migrationBuilder.CreateIndex(
                name: "IX_messages_MessageId",
                schema: "mail",
                table: "messages",
                column: "MessageId");

            migrationBuilder.CreateIndex(
                name: "IX_messages_ThreadKey",
                schema: "mail",
                table: "messages",
                column: "ThreadKey");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables that nothing references are dropped first, so no foreign key still points at
            // a table when it is removed.
            migrationBuilder.DropTable(
                name: "account_access",
                schema: "mail");

            migrationBuilder.DropTable(
                name: "attachments",
                schema: "mail");

            migrationBuilder.DropTable(
                name: "drafts",
                schema: "mail");

            migrationBuilder.DropTable(
                name: "links",
                schema: "mail");

            migrationBuilder.DropTable(
                name: "message_categories",
                schema: "mail");

            migrationBuilder.DropTable(
                name: "user_settings",
                schema: "mail");

            // Dropped only after message_categories, whose foreign key references it.
            migrationBuilder.DropTable(
                name: "categories",
                schema: "mail");

            // Dropped after attachments, links and message_categories, which all reference
            // messages.
            migrationBuilder.DropTable(
                name: "messages",
                schema: "mail");

            migrationBuilder.DropTable(
                name: "folders",
                schema: "mail");

            // Dropped last, after folders and account_access, the two tables holding foreign keys
            // to it.
            migrationBuilder.DropTable(
                name: "accounts",
                schema: "mail");
        }
    }
}
