/*
 * Creates the "ksef" schema with seven tables (credentials, purchase rules, purchases, sale
 * product rules, sales, state and submissions) plus their indexes, and Down drops the seven tables
 * again. Every table is keyed on a uuid Id. Purchase rules, purchases, sales and submissions also
 * carry an xmin row version for optimistic concurrency. Statuses, kinds, availability and offline
 * mode are stored as short strings. No foreign keys are declared, so a row in one table never
 * blocks inserts or deletes in another.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PrileNix.Ksef.Server.Migrations
{
    /// <inheritdoc />
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The schema must exist before any CreateTable that names it, so this step comes
            // first.
            migrationBuilder.EnsureSchema(
                name: "ksef");

            // Credentials hold a protected token and who updated it and when. There is no row
            // version, so concurrent saves are not detected here.
            migrationBuilder.CreateTable(
                name: "credentials",
                schema: "ksef",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ProtectedToken = table.Column<string>(type: "text", maxLength: 256, nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedBy = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // Each CreateTable names its primary key PK_<table>. The Down method relies
                    // only on table names, not on these constraint names.
                    table.PrimaryKey("PK_credentials", x => x.Id);
                });

            // One row per seller NIP (see the unique index below). Kind and Deduction fit in eight
            // characters, and AutoRegister and IsActive are the flags the rule runner filters on.
            migrationBuilder.CreateTable(
                name: "purchase_rules",
                schema: "ksef",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    SellerNip = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    SellerName = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: false),
                    Kind = table.Column<string>(type: "character varying(8)", maxLength: 8, nullable: false),
                    CategoryId = table.Column<Guid>(type: "uuid", nullable: true),
                    Deduction = table.Column<string>(type: "character varying(8)", maxLength: 8, nullable: true),
                    PointOfSaleId = table.Column<Guid>(type: "uuid", nullable: true),
                    Description = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    AutoRegister = table.Column<bool>(type: "boolean", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    UpdatedBy = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    xmin = table.Column<uint>(type: "xid", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    // The xmin column of type xid is PostgreSQL's system column, which changes on
                    // every row update. As a rowVersion, EF Core compares it on update and throws
                    // a concurrency exception when another save came first.
                    table.PrimaryKey("PK_purchase_rules", x => x.Id);
                });

            // Purchases are invoices fetched from KSeF. Net, Vat and Gross are numeric(18,2):
            // exact decimals with two places and up to 16 digits before the point, so PostgreSQL
            // rounds 12.345 to 12.35 on store.
            migrationBuilder.CreateTable(
                name: "purchases",
                schema: "ksef",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    KsefNumber = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    InvoiceNumber = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    SellerNip = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    SellerName = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: false),
                    IssueDate = table.Column<DateOnly>(type: "date", nullable: false),
                    Net = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    Vat = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    Gross = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    Currency = table.Column<string>(type: "character varying(3)", maxLength: 3, nullable: false),
                    Xml = table.Column<string>(type: "text", maxLength: 256, nullable: true),
                    Status = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    CostDocumentId = table.Column<Guid>(type: "uuid", nullable: true),
                    CostDocumentNumber = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    RejectReason = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    Message = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    ByRule = table.Column<bool>(type: "boolean", nullable: false),
                    DecidedBy = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    ImportedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    DecidedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    xmin = table.Column<uint>(type: "xid", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    // Status is at most 16 characters. A longer value fails the insert rather than
                    // being cut, since varchar(n) rejects overlong text.
                    table.PrimaryKey("PK_purchases", x => x.Id);
                });

            // Maps a text Key of up to 300 characters to one product. The unique index on Key
            // allows only one product per key.
            migrationBuilder.CreateTable(
                name: "sale_product_rules",
                schema: "ksef",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Key = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // This table has no row version, so the last save of a rule wins.
                    table.PrimaryKey("PK_sale_product_rules", x => x.Id);
                });

            // Sales fetched from KSeF. Settled is a nullable bool, so it has three states: unset,
            // true and false. Created is jsonb and may not be null.
            migrationBuilder.CreateTable(
                name: "sales",
                schema: "ksef",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    KsefNumber = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    InvoiceNumber = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    BuyerId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    BuyerName = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: false),
                    IssueDate = table.Column<DateOnly>(type: "date", nullable: false),
                    Net = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    Vat = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    Gross = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    Currency = table.Column<string>(type: "character varying(3)", maxLength: 3, nullable: false),
                    Kind = table.Column<string>(type: "character varying(24)", maxLength: 24, nullable: true),
                    Status = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    Message = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    Xml = table.Column<string>(type: "text", maxLength: 256, nullable: true),
                    DocumentId = table.Column<Guid>(type: "uuid", nullable: true),
                    DocumentNumber = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    Settled = table.Column<bool>(type: "boolean", nullable: true),
                    Created = table.Column<string>(type: "jsonb", maxLength: 256, nullable: false),
                    DecidedBy = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    FetchedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    DecidedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    xmin = table.Column<uint>(type: "xid", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    // DocumentId is nullable and its index below is not unique, so several sales
                    // may point to the same sales document or to none.
                    table.PrimaryKey("PK_sales", x => x.Id);
                });

            // Availability is read by the sending service through KsefState.SingleId. When the row
            // is missing, the service treats availability as Unknown and keeps sending.
            migrationBuilder.CreateTable(
                name: "state",
                schema: "ksef",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Availability = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    CheckedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    Messages = table.Column<string>(type: "jsonb", maxLength: 256, nullable: false)
                },
                constraints: table =>
                {
                    // Messages is jsonb and may not be null, so a state row always stores some
                    // JSON value, even an empty list.
                    table.PrimaryKey("PK_state", x => x.Id);
                });

            // Holds the KsefSubmission aggregate. Message is varchar(1000), matching
            // KsefSubmission's Clip, which cuts longer text to 1000 characters so Rejected and
            // Failed never overflow it. OfflineMode may not be null; an unfrozen submission stores
            // None.
            migrationBuilder.CreateTable(
                name: "submissions",
                schema: "ksef",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    DocumentId = table.Column<Guid>(type: "uuid", nullable: false),
                    DocumentNumber = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    DocumentType = table.Column<string>(type: "character varying(24)", maxLength: 24, nullable: false),
                    IssueDate = table.Column<DateOnly>(type: "date", nullable: false),
                    Status = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    NextAttemptAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    Attempts = table.Column<int>(type: "integer", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    Message = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    Xml = table.Column<string>(type: "text", maxLength: 256, nullable: true),
                    XmlHash = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    SellerNip = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: true),
                    SessionReference = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    InvoiceReference = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    KsefNumber = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    AcceptedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    VerificationUrl = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
                    OfflineMode = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    xmin = table.Column<uint>(type: "xid", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    // NextAttemptAt is nullable because Accepted, Rejected and exhausted Failed
                    // set it to null, which takes the row out of the sending queue.
                    table.PrimaryKey("PK_submissions", x => x.Id);
                });

            // Unique seller NIP: an active cost rule joined to a purchase by SellerNip matches at
            // most once. Each purchase therefore appears at most once in the rule runner's
            // candidates.
            migrationBuilder.CreateIndex(
                name: "IX_purchase_rules_SellerNip",
                schema: "ksef",
                table: "purchase_rules",
                column: "SellerNip",
                unique: true);

            // One row per KSeF number, so fetching the same invoice twice fails on insert instead
            // of creating a duplicate.
            migrationBuilder.CreateIndex(
                name: "IX_purchases_KsefNumber",
                schema: "ksef",
                table: "purchases",
                column: "KsefNumber",
                unique: true);

            // Serves queries that filter purchases by status, such as the rule runner's search for
            // New purchases, and can narrow further by issue date.
            migrationBuilder.CreateIndex(
                name: "IX_purchases_Status_IssueDate",
                schema: "ksef",
                table: "purchases",
                columns: new[] { "Status", "IssueDate" });

            migrationBuilder.CreateIndex(
                name: "IX_sale_product_rules_Key",
                schema: "ksef",
                table: "sale_product_rules",
                column: "Key",
                unique: true);

            // Not unique: this only speeds lookups of the sales tied to a document.
            migrationBuilder.CreateIndex(
                name: "IX_sales_DocumentId",
                schema: "ksef",
                table: "sales",
                column: "DocumentId");

            // The same one-row-per-number rule as purchases, for fetched sales.
            migrationBuilder.CreateIndex(
                name: "IX_sales_KsefNumber",
                schema: "ksef",
                table: "sales",
                column: "KsefNumber",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_sales_Status_IssueDate",
                schema: "ksef",
                table: "sales",
                columns: new[] { "Status", "IssueDate" });

            // Unique: a sales document has at most one submission. Creating a second one for the
            // same DocumentId fails.
            migrationBuilder.CreateIndex(
                name: "IX_submissions_DocumentId",
                schema: "ksef",
                table: "submissions",
                column: "DocumentId",
                unique: true);

            // Not unique, so the same document number may appear on more than one submission.
            migrationBuilder.CreateIndex(
                name: "IX_submissions_DocumentNumber",
                schema: "ksef",
                table: "submissions",
                column: "DocumentNumber");

            // Filtered to rows with a number. Any number of unanswered submissions may have a null
            // KsefNumber, while an accepted number can appear on only one row.
            migrationBuilder.CreateIndex(
                name: "IX_submissions_KsefNumber",
                schema: "ksef",
                table: "submissions",
                column: "KsefNumber",
                unique: true,
                filter: "\"KsefNumber\" IS NOT NULL");

            // Matches the due-submission query, which filters on Status and NextAttemptAt <= now
            // and orders by NextAttemptAt.
            migrationBuilder.CreateIndex(
                name: "IX_submissions_Status_NextAttemptAt",
                schema: "ksef",
                table: "submissions",
                columns: new[] { "Status", "NextAttemptAt" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables are dropped one by one in creation order. With no foreign keys between them,
            // the order does not matter.
            migrationBuilder.DropTable(
                name: "credentials",
                schema: "ksef");

            migrationBuilder.DropTable(
                name: "purchase_rules",
                schema: "ksef");

            migrationBuilder.DropTable(
                name: "purchases",
                schema: "ksef");

            migrationBuilder.DropTable(
                name: "sale_product_rules",
                schema: "ksef");

            migrationBuilder.DropTable(
                name: "sales",
                schema: "ksef");

            migrationBuilder.DropTable(
                name: "state",
                schema: "ksef");

            // Down leaves the "ksef" schema itself in place. Only its tables and, with them, their
            // indexes are removed.
            migrationBuilder.DropTable(
                name: "submissions",
                schema: "ksef");
        }
    }
}
