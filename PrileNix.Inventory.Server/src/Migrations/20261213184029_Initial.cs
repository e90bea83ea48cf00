/*
 * Creates the PostgreSQL "inventory" schema with ten tables: warehouses, stock levels,
 * reservations, stock movements with their lines and photos, stocktakings with their lines and
 * counts, and movement reasons, plus keys, indexes and thirteen seeded reasons. Up creates each
 * parent table before any table whose foreign key points at it, and Down drops them in the reverse
 * dependency order. Warehouses are referenced with Restrict, so a warehouse can't be deleted while
 * a level, reservation, movement or stocktaking still points at it, whereas lines, photos and
 * counts cascade away with their movement or stocktaking. Products, reasons, cost centers,
 * employees and orders are kept by id or code only, with no foreign key in this schema.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace PrileNix.Inventory.Server.Migrations
{
    /// <inheritdoc />
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every table below is created in the "inventory" schema; EnsureSchema creates it only
            // when it does not exist yet, so the CreateTable calls always have it to target.
            migrationBuilder.EnsureSchema(
                name: "inventory");

            // Reasons have no generated id: the short code of up to 16 characters is the key,
            // Types holds a comma-separated list of movement type names such as
            // "InternalReceipt,InternalIssue" within 200 characters, and Order gives the sort
            // position.
            migrationBuilder.CreateTable(
                name: "movement_reasons",
                schema: "inventory",
                columns: table => new
                {
                    Code = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    Name = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    Types = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    Order = table.Column<int>(type: "integer", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // With the code as primary key a reason code can occur once only;
                    // stock_movements.ReasonCode, also 16 characters, holds such a code by value,
                    // without a foreign key.
                    table.PrimaryKey("PK_movement_reasons", x => x.Code);
                });

            // Warehouses are created before every table that references them, because those
            // foreign keys need this table to exist. UseCompanyAddress has a database default of
            // true, so an insert that omits it gets true; the four address columns are nullable.
            migrationBuilder.CreateTable(
                name: "warehouses",
                schema: "inventory",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Code = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    UseCompanyAddress = table.Column<bool>(type: "boolean", nullable: false, defaultValue: true),
                    Street = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    PostalCode = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: true),
                    City = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    Country = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true)
                },
                constraints: table =>
                {
                    // Id is the uuid primary key; Code is made unique separately by
                    // IX_warehouses_Code at the end of Up.
                    table.PrimaryKey("PK_warehouses", x => x.Id);
                });

            // OnHand and Reserved are numeric(18,4): up to 14 digits before the point and 4 after,
            // so 12.3456 is stored exactly, 12.34567 is rounded to 12.3457, and a value of 10^14
            // or more is rejected as an overflow.
            migrationBuilder.CreateTable(
                name: "stock_levels",
                schema: "inventory",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    WarehouseId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    OnHand = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Reserved = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    xmin = table.Column<uint>(type: "xid", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    // The xmin column, typed xid and flagged as row version, maps PostgreSQL's row
                    // version as the concurrency token, so saving a level read before another save
                    // of the same row fails with a concurrency error instead of overwriting it.
                    table.PrimaryKey("PK_stock_levels", x => x.Id);
                    // Reserved can never be stored below zero: an update that would leave it at -1
                    // is rejected by the database and the whole save fails.
                    table.CheckConstraint("ck_stock_levels_reserved", "\"Reserved\" >= 0");
                    // Restrict: deleting a warehouse that still has stock level rows fails rather
                    // than removing them.
                    table.ForeignKey(
                        name: "FK_stock_levels_warehouses_WarehouseId",
                        column: x => x.WarehouseId,
                        principalSchema: "inventory",
                        principalTable: "warehouses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Type and Status are plain strings of up to 24 and 16 characters. Both warehouse ids
            // are nullable, in line with incoming internal types such as InternalReceipt and
            // OpeningBalance having no source warehouse. Cost center, employee and order each keep
            // an id beside a name or number column, none of them with a foreign key.
            migrationBuilder.CreateTable(
                name: "stock_movements",
                schema: "inventory",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Number = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    Type = table.Column<string>(type: "character varying(24)", maxLength: 24, nullable: false),
                    Status = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    SourceWarehouseId = table.Column<Guid>(type: "uuid", nullable: true),
                    TargetWarehouseId = table.Column<Guid>(type: "uuid", nullable: true),
                    Note = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    ReferenceType = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    ReferenceId = table.Column<Guid>(type: "uuid", nullable: true),
                    CorrectedMovementId = table.Column<Guid>(type: "uuid", nullable: true),
                    CorrectedNumber = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    PostedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    ReasonCode = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: true),
                    CostCenterId = table.Column<Guid>(type: "uuid", nullable: true),
                    CostCenterName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    EmployeeId = table.Column<Guid>(type: "uuid", nullable: true),
                    EmployeeName = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    OrderId = table.Column<Guid>(type: "uuid", nullable: true),
                    OrderNumber = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    ProtocolDescription = table.Column<string>(type: "character varying(4000)", maxLength: 4000, nullable: true),
                    ProtocolPersons = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true)
                },
                constraints: table =>
                {
                    // Apart from the Id key, Number gets a unique index further down, so two
                    // movements can't share a document number; CorrectedMovementId is indexed but
                    // has no foreign key.
                    table.PrimaryKey("PK_stock_movements", x => x.Id);
                    // Source and target each reference warehouses with Restrict, so a warehouse
                    // used on either side of any movement can't be deleted.
                    table.ForeignKey(
                        name: "FK_stock_movements_warehouses_SourceWarehouseId",
                        column: x => x.SourceWarehouseId,
                        principalSchema: "inventory",
                        principalTable: "warehouses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // The target side gets its own foreign key and, below, its own index, the same
                    // as the source side.
                    table.ForeignKey(
                        name: "FK_stock_movements_warehouses_TargetWarehouseId",
                        column: x => x.TargetWarehouseId,
                        principalSchema: "inventory",
                        principalTable: "warehouses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Unlike stock_movements, ReferenceType and ReferenceId are required here, so every
            // reservation names what it is for; ExpiresAt is optional, and both quantities use the
            // same numeric(18,4) as stock levels.
            migrationBuilder.CreateTable(
                name: "stock_reservations",
                schema: "inventory",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    WarehouseId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    Quantity = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    OpenQuantity = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    ReferenceType = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    ReferenceId = table.Column<Guid>(type: "uuid", nullable: false),
                    ReferenceNumber = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    Status = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    ExpiresAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    // Reservations reference warehouses with Restrict like stock levels do;
                    // ProductId has no foreign key.
                    table.PrimaryKey("PK_stock_reservations", x => x.Id);
                    table.ForeignKey(
                        name: "FK_stock_reservations_warehouses_WarehouseId",
                        column: x => x.WarehouseId,
                        principalSchema: "inventory",
                        principalTable: "warehouses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // A stocktaking belongs to exactly one warehouse. ApprovedAt, ApprovedBy,
            // UncountedAsZero and the receipt and issue id/number pairs are nullable, so they stay
            // null until written; Categories takes up to 2000 characters and Committee up to 1000.
            migrationBuilder.CreateTable(
                name: "stocktakings",
                schema: "inventory",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Number = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    WarehouseId = table.Column<Guid>(type: "uuid", nullable: false),
                    Kind = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    Status = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    Categories = table.Column<string>(type: "character varying(2000)", maxLength: 2000, nullable: true),
                    Committee = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    Note = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    OpenedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    OpenedBy = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    ApprovedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    ApprovedBy = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    UncountedAsZero = table.Column<bool>(type: "boolean", nullable: true),
                    ReceiptId = table.Column<Guid>(type: "uuid", nullable: true),
                    ReceiptNumber = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    IssueId = table.Column<Guid>(type: "uuid", nullable: true),
                    IssueNumber = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true)
                },
                constraints: table =>
                {
                    // Number is made unique by IX_stocktakings_Number below; WarehouseId and
                    // Status are also indexed together.
                    table.PrimaryKey("PK_stocktakings", x => x.Id);
                    // Restrict: a warehouse with any stocktaking, open or approved, can't be
                    // deleted.
                    table.ForeignKey(
                        name: "FK_stocktakings_warehouses_WarehouseId",
                        column: x => x.WarehouseId,
                        principalSchema: "inventory",
                        principalTable: "warehouses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Created after stock_movements, which its foreign key needs; each row holds three
            // strings of up to 100 characters, Large, Medium and Small, for one movement.
            migrationBuilder.CreateTable(
                name: "movement_photos",
                schema: "inventory",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    MovementId = table.Column<Guid>(type: "uuid", nullable: false),
                    Large = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    Medium = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    Small = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_movement_photos", x => x.Id);
                    // Cascade: deleting a movement deletes its photo rows; only the rows go, the
                    // database does nothing with what the three strings refer to.
                    table.ForeignKey(
                        name: "FK_movement_photos_stock_movements_MovementId",
                        column: x => x.MovementId,
                        principalSchema: "inventory",
                        principalTable: "stock_movements",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created after stock_movements for its foreign key. Quantity and UnitPrice keep 4
            // decimals, ValueChange only 2, so 37.0368 written to ValueChange is stored as 37.04;
            // Incoming is set per line, and No has no unique index.
            migrationBuilder.CreateTable(
                name: "stock_movement_lines",
                schema: "inventory",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    No = table.Column<int>(type: "integer", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    Quantity = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    UnitPrice = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: true),
                    ValueChange = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: true),
                    Incoming = table.Column<bool>(type: "boolean", nullable: false),
                    MovementId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_stock_movement_lines", x => x.Id);
                    // Cascade: removing a movement removes its lines, so a line never outlives its
                    // header.
                    table.ForeignKey(
                        name: "FK_stock_movement_lines_stock_movements_MovementId",
                        column: x => x.MovementId,
                        principalSchema: "inventory",
                        principalTable: "stock_movements",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each count row records a quantity, a Mode string of up to 8 characters, the user
            // name and the time; no unique index covers StocktakingId and ProductId here, so one
            // product can have several count rows.
            migrationBuilder.CreateTable(
                name: "stocktaking_counts",
                schema: "inventory",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    StocktakingId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    Quantity = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Mode = table.Column<string>(type: "character varying(8)", maxLength: 8, nullable: false),
                    UserName = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    At = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_stocktaking_counts", x => x.Id);
                    // Cascade: deleting a stocktaking removes its count rows.
                    table.ForeignKey(
                        name: "FK_stocktaking_counts_stocktakings_StocktakingId",
                        column: x => x.StocktakingId,
                        principalSchema: "inventory",
                        principalTable: "stocktakings",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // One line per product per stocktaking, enforced by a unique index below.
            // CountedQuantity is nullable, so a product without a count is stored as null and kept
            // apart from a count of 0; BookQuantity is always set.
            migrationBuilder.CreateTable(
                name: "stocktaking_lines",
                schema: "inventory",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    StocktakingId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    BookQuantity = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    CountedQuantity = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: true),
                    LastPrice = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: true),
                    Added = table.Column<bool>(type: "boolean", nullable: false),
                    CountTimes = table.Column<int>(type: "integer", nullable: false),
                    LastCountedBy = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    LastCountedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    xmin = table.Column<uint>(type: "xid", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    // The xmin row version works as on stock_levels: of two saves to the same line
                    // based on the same read, the later one fails with a concurrency error.
                    table.PrimaryKey("PK_stocktaking_lines", x => x.Id);
                    // Cascade: deleting a stocktaking removes its lines as well as its counts.
                    table.ForeignKey(
                        name: "FK_stocktaking_lines_stocktakings_StocktakingId",
                        column: x => x.StocktakingId,
                        principalSchema: "inventory",
                        principalTable: "stocktakings",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Seeds thirteen reasons, all active. Order takes each value from 10 to 130 in steps
            // of 10, so PROD (10) sorts first and INW (130) last whatever the listing order; three
            // reasons apply to WriteOff (KRAD, PRZET, ZNISZ), and INW is the only one naming two
            // types.
            migrationBuilder.InsertData(
                schema: "inventory",
                table: "movement_reasons",
                columns: new[] { "Code", "IsActive", "Name", "Order", "Types" },
                values: new object[,]
                {
                    { "BO", true, "Bilans otwarcia", 120, "OpeningBalance" },
                    { "INW", true, "Różnice inwentaryzacyjne", 130, "InternalReceipt,InternalIssue" },
                    { "KRAD", true, "Kradzież", 100, "WriteOff" },
                    { "NADW", true, "Nadwyżka", 20, "InternalReceipt" },
                    { "PROBKI", true, "Próbki", 60, "InternalIssue" },
                    { "PROD", true, "Produkcja własna", 10, "InternalReceipt" },
                    { "PRZEP", true, "Przepakowanie", 110, "Repack" },
                    { "PRZET", true, "Przeterminowanie", 90, "WriteOff" },
                    { "REKL", true, "Reklama i marketing", 70, "InternalIssue" },
                    { "USL", true, "Materiały do usług", 50, "InternalIssue" },
                    { "ZNISZ", true, "Zniszczenie", 80, "WriteOff" },
                    { "ZUZ", true, "Zużycie na potrzeby własne", 40, "InternalIssue" },
                    { "ZWROT", true, "Zwrot z użycia wewnętrznego", 30, "InternalReceipt" }
                });

            // PostgreSQL does not index foreign key columns by itself, so this index serves
            // finding the photos of one movement and the cascade from stock_movements.
            migrationBuilder.CreateIndex(
                name: "IX_movement_photos_MovementId",
                schema: "inventory",
                table: "movement_photos",
                column: "MovementId");

            // A separate ProductId index serves lookups of one product across all warehouses,
            // which the composite index below, led by WarehouseId, can't do.
            migrationBuilder.CreateIndex(
                name: "IX_stock_levels_ProductId",
                schema: "inventory",
                table: "stock_levels",
                column: "ProductId");

            // Unique: at most one stock level row per warehouse and product, so inserting a second
            // row for the same pair fails.
            migrationBuilder.CreateIndex(
                name: "IX_stock_levels_WarehouseId_ProductId",
                schema: "inventory",
                table: "stock_levels",
                columns: new[] { "WarehouseId", "ProductId" },
                unique: true);

            // Serves loading one movement's lines and the cascade delete from stock_movements.
            migrationBuilder.CreateIndex(
                name: "IX_stock_movement_lines_MovementId",
                schema: "inventory",
                table: "stock_movement_lines",
                column: "MovementId");

            // Finds the movements whose CorrectedMovementId holds a given movement id.
            migrationBuilder.CreateIndex(
                name: "IX_stock_movements_CorrectedMovementId",
                schema: "inventory",
                table: "stock_movements",
                column: "CorrectedMovementId");

            // Unique over all movement types: one number sequence can't repeat across types.
            migrationBuilder.CreateIndex(
                name: "IX_stock_movements_Number",
                schema: "inventory",
                table: "stock_movements",
                column: "Number",
                unique: true);

            // ReferenceType leads, so lookups by type alone and by type plus id can both use this
            // index.
            migrationBuilder.CreateIndex(
                name: "IX_stock_movements_ReferenceType_ReferenceId",
                schema: "inventory",
                table: "stock_movements",
                columns: new[] { "ReferenceType", "ReferenceId" });

            // Both warehouse columns of stock_movements get an index, which also keeps the
            // Restrict checks on warehouse deletes from scanning the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_stock_movements_SourceWarehouseId",
                schema: "inventory",
                table: "stock_movements",
                column: "SourceWarehouseId");

            migrationBuilder.CreateIndex(
                name: "IX_stock_movements_TargetWarehouseId",
                schema: "inventory",
                table: "stock_movements",
                column: "TargetWarehouseId");

            // Type first, then PostedAt: serves lookups of one movement type within a range of
            // posting times.
            migrationBuilder.CreateIndex(
                name: "IX_stock_movements_Type_PostedAt",
                schema: "inventory",
                table: "stock_movements",
                columns: new[] { "Type", "PostedAt" });

            // Same reference lookup as on stock_movements, here over required columns.
            migrationBuilder.CreateIndex(
                name: "IX_stock_reservations_ReferenceType_ReferenceId",
                schema: "inventory",
                table: "stock_reservations",
                columns: new[] { "ReferenceType", "ReferenceId" });

            // Status first, then ExpiresAt: serves lookups of reservations in one status by expiry
            // time.
            migrationBuilder.CreateIndex(
                name: "IX_stock_reservations_Status_ExpiresAt",
                schema: "inventory",
                table: "stock_reservations",
                columns: new[] { "Status", "ExpiresAt" });

            // Status comes last, so a lookup by warehouse and product can use this index with or
            // without a status.
            migrationBuilder.CreateIndex(
                name: "IX_stock_reservations_WarehouseId_ProductId_Status",
                schema: "inventory",
                table: "stock_reservations",
                columns: new[] { "WarehouseId", "ProductId", "Status" });

            // Lists the count rows of one stocktaking in order of their At time.
            migrationBuilder.CreateIndex(
                name: "IX_stocktaking_counts_StocktakingId_At",
                schema: "inventory",
                table: "stocktaking_counts",
                columns: new[] { "StocktakingId", "At" });

            // Serves lookups of one product across all stocktakings' lines.
            migrationBuilder.CreateIndex(
                name: "IX_stocktaking_lines_ProductId",
                schema: "inventory",
                table: "stocktaking_lines",
                column: "ProductId");

            // Unique: a second line for the same product in the same stocktaking is rejected.
            migrationBuilder.CreateIndex(
                name: "IX_stocktaking_lines_StocktakingId_ProductId",
                schema: "inventory",
                table: "stocktaking_lines",
                columns: new[] { "StocktakingId", "ProductId" },
                unique: true);

            // Stocktaking numbers are unique, separate from movement numbers.
            migrationBuilder.CreateIndex(
                name: "IX_stocktakings_Number",
                schema: "inventory",
                table: "stocktakings",
                column: "Number",
                unique: true);

            // Serves lookups of a warehouse's stocktakings in a given status.
            migrationBuilder.CreateIndex(
                name: "IX_stocktakings_WarehouseId_Status",
                schema: "inventory",
                table: "stocktakings",
                columns: new[] { "WarehouseId", "Status" });

            // Unique code; with the default collation the comparison is case-sensitive, so "WH1"
            // and "wh1" are distinct codes.
            migrationBuilder.CreateIndex(
                name: "IX_warehouses_Code",
                schema: "inventory",
                table: "warehouses",
                column: "Code",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops children before parents: photos and lines before stock_movements, counts
            // and lines before stocktakings, and every table referencing warehouses before
            // warehouses, so no foreign key blocks a drop. The inventory schema itself is left in
            // place.
            migrationBuilder.DropTable(
                name: "movement_photos",
                schema: "inventory");

            // movement_reasons has no foreign keys in either direction, so its place in this order
            // does not matter.
            migrationBuilder.DropTable(
                name: "movement_reasons",
                schema: "inventory");

            // Levels and reservations go before warehouses, which they reference with Restrict.
            migrationBuilder.DropTable(
                name: "stock_levels",
                schema: "inventory");

            migrationBuilder.DropTable(
                name: "stock_movement_lines",
                schema: "inventory");

            migrationBuilder.DropTable(
                name: "stock_reservations",
                schema: "inventory");

            migrationBuilder.DropTable(
                name: "stocktaking_counts",
                schema: "inventory");

            migrationBuilder.DropTable(
                name: "stocktaking_lines",
                schema: "inventory");

            // stock_movements can go only now, after its photos and lines are gone.
            migrationBuilder.DropTable(
                name: "stock_movements",
                schema: "inventory");

            // stocktakings follows the removal of its counts and lines.
            migrationBuilder.DropTable(
                name: "stocktakings",
                schema: "inventory");

            // warehouses is dropped last, once no table references it.
            migrationBuilder.DropTable(
                name: "warehouses",
                schema: "inventory");
        }
    }
}
