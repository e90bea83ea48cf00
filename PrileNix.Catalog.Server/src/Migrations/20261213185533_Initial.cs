/*
 * Creates the catalog schema with its five tables and their indexes, matching the entity
 * configurations of CatalogDbContext, and Down drops the tables again. Every table declares only
 * its primary key: ParentId, ProductId and CategoryId are plain uuid columns with no foreign key
 * constraint, so only the indexes below support the joins between tables. Column lengths and types
 * follow the configurations: codes of at most 32 characters, enums stored as their member names,
 * and long or growing values as text.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PrileNix.Catalog.Server.Migrations
{
    /// <inheritdoc />
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Same name as CatalogDbContext.Schema, and each table below is created in it through
            // schema: "catalog".
            migrationBuilder.EnsureSchema(
                name: "catalog");

            // One row per category, with the nullable ParentId indexed below. Path and FullName
            // are text because they grow one segment per level: a category three levels deep holds
            // "/" plus three 32-digit ids, each followed by a slash, which is 1 + 3 × 33 = 100
            // characters. Name is capped at 100.
            migrationBuilder.CreateTable(
                name: "categories",
                schema: "catalog",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    ParentId = table.Column<Guid>(type: "uuid", nullable: true),
                    SortOrder = table.Column<int>(type: "integer", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    External = table.Column<bool>(type: "boolean", nullable: false),
                    Visible = table.Column<bool>(type: "boolean", nullable: false),
                    ImageMedium = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    ImageSmall = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    Translations = table.Column<string>(type: "text", maxLength: 256, nullable: false),
                    DefaultGtu = table.Column<string>(type: "character varying(8)", maxLength: 8, nullable: true),
                    DefaultCn = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: true),
                    DefaultPkwiu = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: true),
                    ShipmentTolerance = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: true),
                    Path = table.Column<string>(type: "text", maxLength: 256, nullable: false),
                    FullName = table.Column<string>(type: "text", maxLength: 256, nullable: false)
                },
                constraints: table =>
                {
                    // Primary key only, so the database does not check that a ParentId names an
                    // existing row.
                    table.PrimaryKey("PK_categories", x => x.Id);
                });

            // Barcodes: Code is unique across the whole table, Kind holds an enum member name, and
            // Quantity is numeric(18,4), with up to 14 digits before the point and 4 after.
            migrationBuilder.CreateTable(
                name: "product_barcodes",
                schema: "catalog",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    Code = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    Kind = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    Quantity = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_product_barcodes", x => x.Id);
                });

            // Links products to categories, many to many.
            migrationBuilder.CreateTable(
                name: "product_categories",
                schema: "catalog",
                columns: table => new
                {
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    CategoryId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key admits each product–category pair once. Its index leads
                    // with ProductId, so lookups by product use it, and lookups by category need
                    // the separate CategoryId index.
                    table.PrimaryKey("PK_product_categories", x => new { x.ProductId, x.CategoryId });
                });

            // Images: the three path columns are required varchar(256). CreatedAt is a timestamp
            // with time zone, which keeps the instant but not the offset it was written with.
            migrationBuilder.CreateTable(
                name: "product_images",
                schema: "catalog",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false),
                    Large = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    Medium = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    Small = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    Width = table.Column<int>(type: "integer", nullable: false),
                    Height = table.Column<int>(type: "integer", nullable: false),
                    AltText = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_product_images", x => x.Id);
                });

            // Products: there is no Codes column because the configuration ignores that property.
            // The numeric(18,4) prices round to four places, so 1.23456 is stored as 1.2346.
            // CustomFields defaults to an empty jsonb object when an insert omits it, and Gtu, Cn,
            // Pkwiu, PurchaseVatCode and PurchaseVatRate are the nullable ones.
            migrationBuilder.CreateTable(
                name: "products",
                schema: "catalog",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Code = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    UnitCode = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    VatCode = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    NetPrice = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    VatRate = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    PurchaseVatCode = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    PurchaseVatRate = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: true),
                    CurrencyPrices = table.Column<string>(type: "text", maxLength: 256, nullable: false),
                    CustomFields = table.Column<string>(type: "jsonb", maxLength: 256, nullable: false, defaultValueSql: "'{}'::jsonb"),
                    ShortDescription = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: false),
                    Description = table.Column<string>(type: "character varying(20000)", maxLength: 20000, nullable: false),
                    Translations = table.Column<string>(type: "text", maxLength: 256, nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    Kind = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    Gtu = table.Column<string>(type: "character varying(8)", maxLength: 8, nullable: true),
                    Cn = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: true),
                    Pkwiu = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: true),
                    Annex15 = table.Column<bool>(type: "boolean", nullable: false),
                    External = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_products", x => x.Id);
                });

            // Serves finding a category's children by ParentId.
            migrationBuilder.CreateIndex(
                name: "IX_categories_ParentId",
                schema: "catalog",
                table: "categories",
                column: "ParentId");

            // Unique over all products: a second row with a Code already present fails on insert,
            // whichever product it belongs to.
            migrationBuilder.CreateIndex(
                name: "IX_product_barcodes_Code",
                schema: "catalog",
                table: "product_barcodes",
                column: "Code",
                unique: true);

            // Serves loading one product's barcodes.
            migrationBuilder.CreateIndex(
                name: "IX_product_barcodes_ProductId",
                schema: "catalog",
                table: "product_barcodes",
                column: "ProductId");

            // Serves lookups by category, which the ProductId-first primary key order cannot.
            migrationBuilder.CreateIndex(
                name: "IX_product_categories_CategoryId",
                schema: "catalog",
                table: "product_categories",
                column: "CategoryId");

            // Serves reading one product's images ordered by SortOrder. The index is not unique,
            // so two images may share a SortOrder.
            migrationBuilder.CreateIndex(
                name: "IX_product_images_ProductId_SortOrder",
                schema: "catalog",
                table: "product_images",
                columns: new[] { "ProductId", "SortOrder" });

            // One product per Code. The index compares exactly, so "ab1" and "AB1" differ here,
            // and the upper-casing the configuration notes is what makes such codes collide.
            migrationBuilder.CreateIndex(
                name: "IX_products_Code",
                schema: "catalog",
                table: "products",
                column: "Code",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // With no foreign keys between the tables, the drop order is free. The catalog schema
            // that EnsureSchema created is left in place.
            migrationBuilder.DropTable(
                name: "categories",
                schema: "catalog");

            migrationBuilder.DropTable(
                name: "product_barcodes",
                schema: "catalog");

            migrationBuilder.DropTable(
                name: "product_categories",
                schema: "catalog");

            migrationBuilder.DropTable(
                name: "product_images",
                schema: "catalog");

            migrationBuilder.DropTable(
                name: "products",
                schema: "catalog");
        }
    }
}
