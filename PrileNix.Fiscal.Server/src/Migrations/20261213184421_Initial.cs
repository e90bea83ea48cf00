using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PrileNix.Fiscal.Server.Migrations
{
    /// <inheritdoc />
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The tables below are created in the "fiscal" schema, so it must exist first. Down
            // drops only the tables and leaves the schema in place.
            migrationBuilder.EnsureSchema(
                name: "fiscal");

            // PrinterId and OrderId carry no foreign keys here, so the database does not tie a job
            // row to an existing printer or order.
            migrationBuilder.CreateTable(
                name: "jobs",
                schema: "fiscal",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    PrinterId = table.Column<Guid>(type: "uuid", nullable: false),
                    Kind = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    Status = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    DocumentId = table.Column<Guid>(type: "uuid", nullable: true),
                    DocumentNumber = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    Amount = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: true),
                    FiscalNumber = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    PrinterUniqueNumber = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    CounterBefore = table.Column<long>(type: "bigint", nullable: true),
                    Attempts = table.Column<int>(type: "integer", nullable: false),
                    LastError = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    CreatedBy = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    PrintedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    OrderId = table.Column<Guid>(type: "uuid", nullable: true),
                    PaymentMethod = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    Lines = table.Column<string>(type: "jsonb", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_jobs", x => x.Id);
                });

            // VatLetters is never null. A row inserted without a value gets an empty JSON object.
            migrationBuilder.CreateTable(
                name: "printers",
                schema: "fiscal",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Code = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    Name = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    Driver = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    Host = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false),
                    Port = table.Column<int>(type: "integer", nullable: false),
                    VatLetters = table.Column<string>(type: "jsonb", maxLength: 256, nullable: false, defaultValueSql: "'{}'::jsonb"),
                    PointOfSaleId = table.Column<Guid>(type: "uuid", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    RegisterCash = table.Column<bool>(type: "boolean", nullable: false),
                    HasDrawer = table.Column<bool>(type: "boolean", nullable: false),
                    OpenDrawer = table.Column<bool>(type: "boolean", nullable: false),
                    PrintReturns = table.Column<bool>(type: "boolean", nullable: false),
                    IsDefault = table.Column<bool>(type: "boolean", nullable: false),
                    PrintDiscounts = table.Column<bool>(type: "boolean", nullable: false),
                    UniqueNumber = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_printers", x => x.Id);
                });

            // At most one job per document and kind. Rows with no DocumentId are left out of the
            // index, so any number of jobs without a document may share a kind.
            migrationBuilder.CreateIndex(
                name: "IX_jobs_DocumentId_Kind",
                schema: "fiscal",
                table: "jobs",
                columns: new[] { "DocumentId", "Kind" },
                unique: true,
                filter: "\"DocumentId\" IS NOT NULL");

            // The index is not unique and holds only rows that have an order, so several jobs can
            // belong to one order.
            migrationBuilder.CreateIndex(
                name: "IX_jobs_OrderId",
                schema: "fiscal",
                table: "jobs",
                column: "OrderId",
                filter: "\"OrderId\" IS NOT NULL");

            // PrinterId leads, so the index serves lookups by printer alone as well as by printer
            // ordered by creation time.
            migrationBuilder.CreateIndex(
                name: "IX_jobs_PrinterId_CreatedAt",
                schema: "fiscal",
                table: "jobs",
                columns: new[] { "PrinterId", "CreatedAt" });

            migrationBuilder.CreateIndex(
                name: "IX_jobs_Status",
                schema: "fiscal",
                table: "jobs",
                column: "Status");

            // A printer code is unique across all points of sale.
            migrationBuilder.CreateIndex(
                name: "IX_printers_Code",
                schema: "fiscal",
                table: "printers",
                column: "Code",
                unique: true);

            // Only rows with IsDefault set enter this index. Each point of sale therefore has at
            // most one default printer, while any number of non-default printers may share it.
            migrationBuilder.CreateIndex(
                name: "IX_printers_PointOfSaleId",
                schema: "fiscal",
                table: "printers",
                column: "PointOfSaleId",
                unique: true,
                filter: "\"IsDefault\"");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Jobs are dropped first, the reverse of the order they were created in.
            migrationBuilder.DropTable(
                name: "jobs",
                schema: "fiscal");

            migrationBuilder.DropTable(
                name: "printers",
                schema: "fiscal");
        }
    }
}
