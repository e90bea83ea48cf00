/*
 * Creates the sales schema in PostgreSQL. It covers customers with their groups, addresses, bank
 * accounts, contacts and recipients; points of sale with their users and warehouses; orders with
 * lines, history and shipments; issued documents with lines; document drafts; payments; portal
 * accounts with login tokens and challenges; and a shortage-reason dictionary seeded with five
 * rows. Up creates each principal table before the tables that reference it, then seeds data and
 * adds indexes, several of them unique or filtered. Down drops dependants first and principals
 * last, so no foreign key blocks a drop.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace PrileNix.Sales.Server.Migrations
{
    /// <inheritdoc />
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every table below names this schema explicitly, so it has to exist before the first
            // CreateTable.
            migrationBuilder.EnsureSchema(
                name: "sales");

            // Created before customers, because customers.GroupId references it. Unlike on
            // customers, PaymentMethod, PaymentTermDays and DiscountPercent are nullable here, so
            // a group may leave any of them unset. Customers carry InheritPaymentMethod,
            // InheritPaymentTermDays and InheritDiscount flags for these same three values.
            migrationBuilder.CreateTable(
                name: "customer_groups",
                schema: "sales",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Code = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    PaymentMethod = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: true),
                    PaymentTermDays = table.Column<int>(type: "integer", nullable: true),
                    DiscountPercent = table.Column<decimal>(type: "numeric(7,2)", precision: 7, scale: 2, nullable: true)
                },
                constraints: table =>
                {
                    // No database default is set for Id, so every insert has to carry its own
                    // uuid; the same holds for every uuid key in this migration.
                    table.PrimaryKey("PK_customer_groups", x => x.Id);
                });

            // Almost every header column is nullable; only Type, the two totals and the timestamps
            // are required. ExchangeRate is numeric(18,8) and keeps eight decimal places of a
            // rate. The xid column xmin is marked rowVersion, so EF Core compares its read value
            // when it updates or deletes a draft. A draft changed in between makes the save fail
            // with a concurrency error instead of overwriting the other change.
            migrationBuilder.CreateTable(
                name: "document_drafts",
                schema: "sales",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Type = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    CustomerId = table.Column<Guid>(type: "uuid", nullable: true),
                    CustomerName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    PointOfSaleId = table.Column<Guid>(type: "uuid", nullable: true),
                    WarehouseId = table.Column<Guid>(type: "uuid", nullable: true),
                    PaymentMethod = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: true),
                    IssueDate = table.Column<DateOnly>(type: "date", nullable: true),
                    DueDate = table.Column<DateOnly>(type: "date", nullable: true),
                    CustomerOrderNumber = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    DiscountPercent = table.Column<decimal>(type: "numeric(7,2)", precision: 7, scale: 2, nullable: true),
                    PriceBasis = table.Column<string>(type: "character varying(8)", maxLength: 8, nullable: true),
                    Notes = table.Column<string>(type: "character varying(2000)", maxLength: 2000, nullable: true),
                    SoldOn = table.Column<DateOnly>(type: "date", nullable: true),
                    PeriodFrom = table.Column<DateOnly>(type: "date", nullable: true),
                    PeriodTo = table.Column<DateOnly>(type: "date", nullable: true),
                    Currency = table.Column<string>(type: "character varying(3)", maxLength: 3, nullable: true),
                    ExchangeRate = table.Column<decimal>(type: "numeric(18,8)", precision: 18, scale: 8, nullable: true),
                    NetTotal = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    GrossTotal = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedBy = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    xmin = table.Column<uint>(type: "xid", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    // Lines in document_draft_lines reference this key and are deleted with their
                    // draft.
                    table.PrimaryKey("PK_document_drafts", x => x.Id);
                });

            // A payment points at a document, an order or an earlier order payment by id only.
            // DocumentId, OrderId, OrderPaymentId and AdvanceInvoiceId are nullable, and this
            // table declares no foreign key, so the database checks none of them. Amount is
            // numeric(18,2), and PostgreSQL rounds any further decimals to two on storage.
            // TransferredAt is nullable; CreatedAt is required.
            migrationBuilder.CreateTable(
                name: "payments",
                schema: "sales",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Kind = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    DocumentId = table.Column<Guid>(type: "uuid", nullable: true),
                    OrderId = table.Column<Guid>(type: "uuid", nullable: true),
                    OrderPaymentId = table.Column<Guid>(type: "uuid", nullable: true),
                    Amount = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    Date = table.Column<DateOnly>(type: "date", nullable: false),
                    PaymentMethod = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    Note = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    InvoiceRequested = table.Column<bool>(type: "boolean", nullable: false),
                    AdvanceInvoiceId = table.Column<Guid>(type: "uuid", nullable: true),
                    AdvanceInvoiceNumber = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    CreatedBy = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    TransferredAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    // The DocumentId and OrderId indexes are created further down, with the other
                    // indexes, once every table exists.
                    table.PrimaryKey("PK_payments", x => x.Id);
                });

            // Created before orders and documents, which reference it. WarehouseId holds one
            // required warehouse besides the point_of_sale_warehouses links, and no warehouse
            // table in this schema is referenced by either. Order is a reserved word in SQL. EF
            // Core quotes identifiers, so the column works, but hand-written SQL must write it as
            // "Order".
            migrationBuilder.CreateTable(
                name: "points_of_sale",
                schema: "sales",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Code = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    WarehouseId = table.Column<Guid>(type: "uuid", nullable: false),
                    Street = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    PostalCode = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    City = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    Country = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    IssuesReceipts = table.Column<bool>(type: "boolean", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    Order = table.Column<int>(type: "integer", nullable: false),
                    UseCompanyAddress = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // points_of_sale.Id is referenced by the users and warehouses link tables, by
                    // orders and by documents.
                    table.PrimaryKey("PK_points_of_sale", x => x.Id);
                });

            // Keyed by its 16-character Code rather than a uuid. order_lines gives ShortageCode
            // and ShortageReason the same widths as Code and Name, 16 and 100. No foreign key
            // joins the two tables, so a closed line keeps its copied code and name even if the
            // reason row changes later.
            migrationBuilder.CreateTable(
                name: "shortage_reasons",
                schema: "sales",
                columns: table => new
                {
                    Code = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    Name = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    Order = table.Column<int>(type: "integer", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // A duplicate Code fails on this key, including within the seed further down.
                    table.PrimaryKey("PK_shortage_reasons", x => x.Code);
                });

            // Type and VatStatus hold enum member names as strings, while Roles is an integer read
            // bit by bit. PaymentMethod and DiscountPercent are required here. CustomFields is
            // jsonb with '{}' as its database default, which applies only when an insert leaves
            // the column out. VatCheckedAt and VatCheckRequestId are nullable and store when and
            // under which request id a VAT check ran.
            migrationBuilder.CreateTable(
                name: "customers",
                schema: "sales",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    TaxId = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    Email = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    Street = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    PostalCode = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    City = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    Type = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    Roles = table.Column<int>(type: "integer", nullable: false),
                    CreditLimit = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: true),
                    PaymentTermDays = table.Column<int>(type: "integer", nullable: false),
                    PaymentMethod = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    DiscountPercent = table.Column<decimal>(type: "numeric(7,2)", precision: 7, scale: 2, nullable: false),
                    CustomFields = table.Column<string>(type: "jsonb", maxLength: 256, nullable: false, defaultValueSql: "'{}'::jsonb"),
                    RequiresVerification = table.Column<bool>(type: "boolean", nullable: false),
                    PayerId = table.Column<Guid>(type: "uuid", nullable: true),
                    Regon = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    Krs = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    VatStatus = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    VatCheckedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    VatCheckRequestId = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    Currency = table.Column<string>(type: "character varying(3)", maxLength: 3, nullable: true),
                    DocumentsEmail = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    GroupId = table.Column<Guid>(type: "uuid", nullable: true),
                    InheritPaymentMethod = table.Column<bool>(type: "boolean", nullable: false),
                    InheritPaymentTermDays = table.Column<bool>(type: "boolean", nullable: false),
                    InheritDiscount = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_customers", x => x.Id);
                    // Deleting a group sets GroupId to null on its customers rather than deleting
                    // them.
                    table.ForeignKey(
                        name: "FK_customers_customer_groups_GroupId",
                        column: x => x.GroupId,
                        principalSchema: "sales",
                        principalTable: "customer_groups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    // Self-reference within customers: PayerId points at another customer row.
                    // Restrict blocks deleting a customer that is still the payer of others.
                    table.ForeignKey(
                        name: "FK_customers_customers_PayerId",
                        column: x => x.PayerId,
                        principalSchema: "sales",
                        principalTable: "customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Draft lines are numbered by the integer Order column. Name, Description, ListPrice
            // and DiscountPercent are nullable; ProductId, Quantity, NetPrice and VatRate are
            // required. NetPrice keeps two decimals, while ListPrice and Quantity keep four.
            // VatRate as numeric(5,2) holds at most 999.99, and VatCode defaults to ''.
            migrationBuilder.CreateTable(
                name: "document_draft_lines",
                schema: "sales",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    Description = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    ListPrice = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: true),
                    DiscountPercent = table.Column<decimal>(type: "numeric(7,2)", precision: 7, scale: 2, nullable: true),
                    DraftId = table.Column<Guid>(type: "uuid", nullable: false),
                    Order = table.Column<int>(type: "integer", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    Quantity = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    NetPrice = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    VatRate = table.Column<decimal>(type: "numeric(5,2)", precision: 5, scale: 2, nullable: false),
                    VatCode = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false, defaultValue: ""),
                    CustomFields = table.Column<string>(type: "jsonb", maxLength: 256, nullable: false, defaultValueSql: "'{}'::jsonb")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_document_draft_lines", x => x.Id);
                    // Deleting a draft deletes its lines.
                    table.ForeignKey(
                        name: "FK_document_draft_lines_document_drafts_DraftId",
                        column: x => x.DraftId,
                        principalSchema: "sales",
                        principalTable: "document_drafts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Links users to points of sale. UserId references no table in this schema, and
            // IsDefault is a flag kept on each pair.
            migrationBuilder.CreateTable(
                name: "point_of_sale_users",
                schema: "sales",
                columns: table => new
                {
                    PointOfSaleId = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    IsDefault = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // Composite key: a user is linked to a given point only once. The separate
                    // UserId index is created further down.
                    table.PrimaryKey("PK_point_of_sale_users", x => new { x.PointOfSaleId, x.UserId });
                    // Deleting a point of sale removes its user links, and the next table's
                    // warehouse links likewise.
                    table.ForeignKey(
                        name: "FK_point_of_sale_users_points_of_sale_PointOfSaleId",
                        column: x => x.PointOfSaleId,
                        principalSchema: "sales",
                        principalTable: "points_of_sale",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Pairs of point of sale and warehouse, keyed by both ids so that each pair occurs
            // only once.
            migrationBuilder.CreateTable(
                name: "point_of_sale_warehouses",
                schema: "sales",
                columns: table => new
                {
                    PointOfSaleId = table.Column<Guid>(type: "uuid", nullable: false),
                    WarehouseId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // WarehouseId is the second key column and gets no index of its own.
                    table.PrimaryKey("PK_point_of_sale_warehouses", x => new { x.PointOfSaleId, x.WarehouseId });
                    table.ForeignKey(
                        name: "FK_point_of_sale_warehouses_points_of_sale_PointOfSaleId",
                        column: x => x.PointOfSaleId,
                        principalSchema: "sales",
                        principalTable: "points_of_sale",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Delivery addresses of a customer. Name is required, the address parts are optional,
            // and IsDefault is a flag on each row.
            migrationBuilder.CreateTable(
                name: "customer_addresses",
                schema: "sales",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    CustomerId = table.Column<Guid>(type: "uuid", nullable: false),
                    Street = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    PostalCode = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    City = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    Country = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    Note = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    IsDefault = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_customer_addresses", x => x.Id);
                    // Addresses, bank accounts and contacts are all deleted with their customer.
                    table.ForeignKey(
                        name: "FK_customer_addresses_customers_CustomerId",
                        column: x => x.CustomerId,
                        principalSchema: "sales",
                        principalTable: "customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // OnWhiteList is a nullable boolean, so it holds true, false or null when no result is
            // stored. CheckedAt and CheckRequestId record when and under which request id a check
            // ran, and FromRegistry marks a row on its own. Number is required and limited to 64
            // characters.
            migrationBuilder.CreateTable(
                name: "customer_bank_accounts",
                schema: "sales",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    CustomerId = table.Column<Guid>(type: "uuid", nullable: false),
                    Number = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    Description = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    IsDefault = table.Column<bool>(type: "boolean", nullable: false),
                    FromRegistry = table.Column<bool>(type: "boolean", nullable: false),
                    OnWhiteList = table.Column<bool>(type: "boolean", nullable: true),
                    CheckedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    CheckRequestId = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_customer_bank_accounts", x => x.Id);
                    table.ForeignKey(
                        name: "FK_customer_bank_accounts_customers_CustomerId",
                        column: x => x.CustomerId,
                        principalSchema: "sales",
                        principalTable: "customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Only Name is required; position, e-mail, phone and note may be left empty.
            migrationBuilder.CreateTable(
                name: "customer_contacts",
                schema: "sales",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    CustomerId = table.Column<Guid>(type: "uuid", nullable: false),
                    Position = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    Email = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    Phone = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    Note = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_customer_contacts", x => x.Id);
                    table.ForeignKey(
                        name: "FK_customer_contacts_customers_CustomerId",
                        column: x => x.CustomerId,
                        principalSchema: "sales",
                        principalTable: "customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Link table between two customer rows: CustomerId owns the link, and RecipientId
            // names the recipient customer.
            migrationBuilder.CreateTable(
                name: "customer_recipients",
                schema: "sales",
                columns: table => new
                {
                    CustomerId = table.Column<Guid>(type: "uuid", nullable: false),
                    RecipientId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // The pair key prevents assigning the same recipient twice to one customer.
                    table.PrimaryKey("PK_customer_recipients", x => new { x.CustomerId, x.RecipientId });
                    // Deleting the owning customer removes its recipient links.
                    table.ForeignKey(
                        name: "FK_customer_recipients_customers_CustomerId",
                        column: x => x.CustomerId,
                        principalSchema: "sales",
                        principalTable: "customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Restrict refuses to delete a customer that is still someone's recipient.
                    // Both foreign keys point into customers, and only the owning side cascades.
                    table.ForeignKey(
                        name: "FK_customer_recipients_customers_RecipientId",
                        column: x => x.RecipientId,
                        principalSchema: "sales",
                        principalTable: "customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Order header. It stores the customer's name, tax id and address on the order itself,
            // with totals of two decimals and, for foreign currency, Currency, ExchangeRate,
            // RateDate, RateTable and the Currency* totals. Several string enums have database
            // defaults: PaymentMethod 'Transfer', PriceBasis 'Net', VatCalculation 'LineSum', and
            // ReservationMode and ReservationState 'None'. These apply only when an insert leaves
            // the column out. DeliveryFrom and DeliveryTo are times without a time zone.
            migrationBuilder.CreateTable(
                name: "orders",
                schema: "sales",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Number = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    PaymentMethod = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false, defaultValue: "Transfer"),
                    CustomerId = table.Column<Guid>(type: "uuid", nullable: false),
                    WarehouseId = table.Column<Guid>(type: "uuid", nullable: false),
                    Status = table.Column<string>(type: "character varying(24)", maxLength: 24, nullable: false),
                    Note = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    RecipientId = table.Column<Guid>(type: "uuid", nullable: true),
                    RecipientName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    DeliveryAddress = table.Column<string>(type: "character varying(600)", maxLength: 600, nullable: true),
                    RecipientTaxId = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    PointOfSaleId = table.Column<Guid>(type: "uuid", nullable: true),
                    PointOfSaleCode = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: true),
                    CustomerOrderNumber = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    PaymentTermDays = table.Column<int>(type: "integer", nullable: false),
                    DiscountPercent = table.Column<decimal>(type: "numeric(7,2)", precision: 7, scale: 2, nullable: false),
                    PriceBasis = table.Column<string>(type: "character varying(8)", maxLength: 8, nullable: false, defaultValue: "Net"),
                    VatCalculation = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false, defaultValue: "LineSum"),
                    CustomerName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    DeliveryDate = table.Column<DateOnly>(type: "date", nullable: true),
                    DeliveryFrom = table.Column<TimeOnly>(type: "time without time zone", nullable: true),
                    DeliveryTo = table.Column<TimeOnly>(type: "time without time zone", nullable: true),
                    CustomerTaxId = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    CustomerAddress = table.Column<string>(type: "character varying(600)", maxLength: 600, nullable: true),
                    NetTotal = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    VatTotal = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    GrossTotal = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    Currency = table.Column<string>(type: "character varying(3)", maxLength: 3, nullable: true),
                    ExchangeRate = table.Column<decimal>(type: "numeric(18,8)", precision: 18, scale: 8, nullable: true),
                    RateDate = table.Column<DateOnly>(type: "date", nullable: true),
                    RateTable = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    CurrencyNet = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: true),
                    CurrencyVat = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: true),
                    CurrencyGross = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: true),
                    ReserveStock = table.Column<bool>(type: "boolean", nullable: false),
                    ReservationMode = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false, defaultValue: "None"),
                    ReservedUntil = table.Column<DateOnly>(type: "date", nullable: true),
                    ReservationState = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false, defaultValue: "None"),
                    ReservationExpired = table.Column<bool>(type: "boolean", nullable: false),
                    ReservationRemindedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    ConfirmedById = table.Column<Guid>(type: "uuid", nullable: true),
                    ConfirmedByName = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // Number also gets a unique index below, so two orders never share a number.
                    table.PrimaryKey("PK_orders", x => x.Id);
                    // An order blocks deleting its customer, its recipient customer and its point
                    // of sale; all three references use Restrict.
                    table.ForeignKey(
                        name: "FK_orders_customers_CustomerId",
                        column: x => x.CustomerId,
                        principalSchema: "sales",
                        principalTable: "customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // RecipientId is a second reference into customers and is nullable for orders
                    // without a separate recipient.
                    table.ForeignKey(
                        name: "FK_orders_customers_RecipientId",
                        column: x => x.RecipientId,
                        principalSchema: "sales",
                        principalTable: "customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // PointOfSaleId is nullable. PointOfSaleCode keeps the code in the same 16
                    // characters as points_of_sale.Code.
                    table.ForeignKey(
                        name: "FK_orders_points_of_sale_PointOfSaleId",
                        column: x => x.PointOfSaleId,
                        principalSchema: "sales",
                        principalTable: "points_of_sale",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // RecoveryCodes is a required PostgreSQL text[] array, so an account without codes
            // stores an empty array. FailedAttempts, LockedUntil, TotpLastStep and SecurityStamp
            // are kept per account. TotpSecret allows 1000 characters, Phone 32 and PasswordHash
            // 512. TwoFactorResetAt and TwoFactorResetBy are nullable.
            migrationBuilder.CreateTable(
                name: "portal_accounts",
                schema: "sales",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Email = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    RecoveryCodes = table.Column<List<string>>(type: "text[]", nullable: false),
                    CustomerId = table.Column<Guid>(type: "uuid", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    LastLoginAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    PasswordHash = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: true),
                    TwoFactor = table.Column<string>(type: "character varying(8)", maxLength: 8, nullable: false),
                    TotpSecret = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    Phone = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    TotpLastStep = table.Column<long>(type: "bigint", nullable: true),
                    FailedAttempts = table.Column<int>(type: "integer", nullable: false),
                    LockedUntil = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    SecurityStamp = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    TwoFactorResetAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    TwoFactorResetBy = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_portal_accounts", x => x.Id);
                    // Deleting a customer deletes its portal accounts, which in turn cascades to
                    // their challenges and login tokens.
                    table.ForeignKey(
                        name: "FK_portal_accounts_customers_CustomerId",
                        column: x => x.CustomerId,
                        principalSchema: "sales",
                        principalTable: "customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Issued documents. Flags is a text[] defaulting to an empty array. NetTotal, VatTotal
            // and GrossTotal are numeric(18,4), two decimals more than the order totals, while
            // ToPay and the Currency* totals keep two. OrderSnapshot, AdvanceSettlement and
            // CorrectionData are jsonb. CustomerId, CorrectedDocumentId, OriginalDocumentId,
            // AdvancePaymentId, GoodsIssueId, StockReturnId and SourceId hold ids with no foreign
            // key, so the database does not check them.
            migrationBuilder.CreateTable(
                name: "documents",
                schema: "sales",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Number = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    Flags = table.Column<string[]>(type: "text[]", nullable: false, defaultValueSql: "'{}'::text[]"),
                    CustomerName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    Type = table.Column<string>(type: "character varying(24)", maxLength: 24, nullable: false),
                    ArchiveSource = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    ImportSource = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    KsefNumber = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    KsefDate = table.Column<DateOnly>(type: "date", nullable: true),
                    IssuedBy = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    Notes = table.Column<string>(type: "character varying(2000)", maxLength: 2000, nullable: true),
                    SoldOn = table.Column<DateOnly>(type: "date", nullable: true),
                    VatDay = table.Column<DateOnly>(type: "date", nullable: true),
                    PeriodFrom = table.Column<DateOnly>(type: "date", nullable: true),
                    PeriodTo = table.Column<DateOnly>(type: "date", nullable: true),
                    Currency = table.Column<string>(type: "character varying(3)", maxLength: 3, nullable: true),
                    ExchangeRate = table.Column<decimal>(type: "numeric(18,8)", precision: 18, scale: 8, nullable: true),
                    RateDate = table.Column<DateOnly>(type: "date", nullable: true),
                    RateTable = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    CurrencyNet = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: true),
                    CurrencyVat = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: true),
                    CurrencyGross = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: true),
                    OrderId = table.Column<Guid>(type: "uuid", nullable: true),
                    OrderNumber = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    CustomerOrderNumber = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    ExemptionBasis = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    OutsideKsef = table.Column<bool>(type: "boolean", nullable: false),
                    SplitPayment = table.Column<bool>(type: "boolean", nullable: false),
                    SplitPaymentRequired = table.Column<bool>(type: "boolean", nullable: false),
                    SplitPaymentChosen = table.Column<bool>(type: "boolean", nullable: false),
                    ToReceipt = table.Column<bool>(type: "boolean", nullable: false),
                    PaymentsBySales = table.Column<bool>(type: "boolean", nullable: false),
                    FiscalNumber = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    FiscalPrinterNumber = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    CustomerId = table.Column<Guid>(type: "uuid", nullable: true),
                    CustomerTaxId = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    CustomerAddress = table.Column<string>(type: "character varying(600)", maxLength: 600, nullable: true),
                    IssuedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    RecipientName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    RecipientTaxId = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    DeliveryAddress = table.Column<string>(type: "character varying(600)", maxLength: 600, nullable: true),
                    PaymentMethod = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    DueDate = table.Column<DateOnly>(type: "date", nullable: true),
                    PointOfSaleId = table.Column<Guid>(type: "uuid", nullable: true),
                    PointOfSaleCode = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: true),
                    GoodsIssueId = table.Column<Guid>(type: "uuid", nullable: true),
                    GoodsIssueNumber = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    SourceType = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    SourceId = table.Column<Guid>(type: "uuid", nullable: true),
                    SourceNumber = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    PriceBasis = table.Column<string>(type: "character varying(8)", maxLength: 8, nullable: false, defaultValue: "Net"),
                    VatCalculation = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false, defaultValue: "LineSum"),
                    DiscountPercent = table.Column<decimal>(type: "numeric(7,2)", precision: 7, scale: 2, nullable: false),
                    NetTotal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    VatTotal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    GrossTotal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    AdvanceReceivedOn = table.Column<DateOnly>(type: "date", nullable: true),
                    AdvancePaymentId = table.Column<Guid>(type: "uuid", nullable: true),
                    CorrectedDocumentId = table.Column<Guid>(type: "uuid", nullable: true),
                    CorrectedNumber = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    PreviousAdvanceNumbers = table.Column<string>(type: "character varying(2000)", maxLength: 2000, nullable: true),
                    OrderSnapshot = table.Column<string>(type: "jsonb", maxLength: 256, nullable: true),
                    AdvanceSettlement = table.Column<string>(type: "jsonb", maxLength: 256, nullable: true),
                    ToPay = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    OriginalDocumentId = table.Column<Guid>(type: "uuid", nullable: true),
                    CorrectionData = table.Column<string>(type: "jsonb", maxLength: 256, nullable: true),
                    StockReturnId = table.Column<Guid>(type: "uuid", nullable: true),
                    StockReturnNumber = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    CancelledAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    CancelledBy = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    CancelReason = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true)
                },
                constraints: table =>
                {
                    // Number gets a unique index below that covers all documents, cancelled ones
                    // included.
                    table.PrimaryKey("PK_documents", x => x.Id);
                    // A document blocks deleting its order and its point of sale; both references
                    // are nullable.
                    table.ForeignKey(
                        name: "FK_documents_orders_OrderId",
                        column: x => x.OrderId,
                        principalSchema: "sales",
                        principalTable: "orders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_documents_points_of_sale_PointOfSaleId",
                        column: x => x.PointOfSaleId,
                        principalSchema: "sales",
                        principalTable: "points_of_sale",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Action holds up to 24 characters. Note holds up to 500, the same limit that
            // SalesOrderHistory cuts notes to.
            migrationBuilder.CreateTable(
                name: "order_history",
                schema: "sales",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    OrderId = table.Column<Guid>(type: "uuid", nullable: false),
                    Action = table.Column<string>(type: "character varying(24)", maxLength: 24, nullable: false),
                    UserName = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    Note = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    At = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_order_history", x => x.Id);
                    // History rows are deleted with their order.
                    table.ForeignKey(
                        name: "FK_order_history_orders_OrderId",
                        column: x => x.OrderId,
                        principalSchema: "sales",
                        principalTable: "orders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // DiscountPercent is numeric(9,4), while LineDiscountPercent is numeric(7,2).
            // Quantities, prices and VatRate keep four decimals, and NetValue, VatValue and
            // GrossValue keep two. A null ReserveQuantity means the whole quantity, which is how
            // SalesOrderLine.Set stores a cap equal to Quantity. Name defaults to '' and
            // PriceBinding to false.
            migrationBuilder.CreateTable(
                name: "order_lines",
                schema: "sales",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    CustomFields = table.Column<string>(type: "jsonb", maxLength: 256, nullable: false, defaultValueSql: "'{}'::jsonb"),
                    Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false, defaultValue: ""),
                    VatCode = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false, defaultValue: ""),
                    No = table.Column<int>(type: "integer", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    Quantity = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    ShippedQuantity = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Description = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    ListPrice = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    DiscountPercent = table.Column<decimal>(type: "numeric(9,4)", precision: 9, scale: 4, nullable: false),
                    LineDiscountPercent = table.Column<decimal>(type: "numeric(7,2)", precision: 7, scale: 2, nullable: false),
                    PriceSourceKind = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    PriceSourceText = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    NoHeaderDiscount = table.Column<bool>(type: "boolean", nullable: false),
                    PriceBinding = table.Column<bool>(type: "boolean", nullable: false, defaultValue: false),
                    NetPrice = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    GrossPrice = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    VatRate = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Done = table.Column<bool>(type: "boolean", nullable: false),
                    ShortageCode = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: true),
                    ShortageReason = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    ShortageNote = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    ShortageBy = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    ShortageAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    IsService = table.Column<bool>(type: "boolean", nullable: false),
                    NetValue = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    VatValue = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    GrossValue = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    Reserve = table.Column<bool>(type: "boolean", nullable: false),
                    ReserveQuantity = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: true),
                    ReservedQuantity = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    OrderId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_order_lines", x => x.Id);
                    // The database rejects a negative ShippedQuantity whatever the application
                    // sends. A reset to 0 by Unship remains allowed.
                    table.CheckConstraint("ck_order_lines_shipped", "\"ShippedQuantity\" >= 0");
                    // Lines are deleted with their order, as are its history rows and shipments.
                    table.ForeignKey(
                        name: "FK_order_lines_orders_OrderId",
                        column: x => x.OrderId,
                        principalSchema: "sales",
                        principalTable: "orders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each row ties an order to a stock movement through MovementId and a 32-character
            // MovementNumber. MovementId references no table in this schema.
            migrationBuilder.CreateTable(
                name: "order_shipments",
                schema: "sales",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    MovementNumber = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    MovementId = table.Column<Guid>(type: "uuid", nullable: false),
                    ShippedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    OrderId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_order_shipments", x => x.Id);
                    // Shipment rows go when their order is deleted. Nothing here ties the movement
                    // they name to that delete.
                    table.ForeignKey(
                        name: "FK_order_shipments_orders_OrderId",
                        column: x => x.OrderId,
                        principalSchema: "sales",
                        principalTable: "orders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // A challenge is found by its unique TokenHash. CodeHash is nullable because an
            // authenticator-app challenge has no sent code. ExpiresAt is required, UsedAt is
            // nullable, and Attempts is an integer counter.
            migrationBuilder.CreateTable(
                name: "portal_challenges",
                schema: "sales",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TokenHash = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    AccountId = table.Column<Guid>(type: "uuid", nullable: false),
                    CodeHash = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    ExpiresAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    Attempts = table.Column<int>(type: "integer", nullable: false),
                    UsedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_portal_challenges", x => x.Id);
                    // Challenges and login tokens are deleted with their portal account.
                    table.ForeignKey(
                        name: "FK_portal_challenges_portal_accounts_AccountId",
                        column: x => x.AccountId,
                        principalSchema: "sales",
                        principalTable: "portal_accounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each login token carries its own Pending* columns: a TOTP secret of up to 1000
            // characters, a phone of 32, and a code hash with its PendingCodeUntil. Beside them
            // sit the integer counters CodesSent and CodeAttempts.
            migrationBuilder.CreateTable(
                name: "portal_login_tokens",
                schema: "sales",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TokenHash = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    AccountId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    ExpiresAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UsedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    PendingTotpSecret = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    PendingPhone = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    PendingCodeHash = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    PendingCodeUntil = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    CodesSent = table.Column<int>(type: "integer", nullable: false),
                    CodeAttempts = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_portal_login_tokens", x => x.Id);
                    table.ForeignKey(
                        name: "FK_portal_login_tokens_portal_accounts_AccountId",
                        column: x => x.AccountId,
                        principalSchema: "sales",
                        principalTable: "portal_accounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Lines of issued documents. Quantity, prices, VatRate, NetValue and VatValue keep
            // four decimals, while the Currency* amounts written by SalesDocumentLine.ToBase keep
            // two. Gtu, Cn and Pkwiu allow 8, 10 and 16 characters. ProductName is required,
            // VatCode defaults to '', and ProductId is required, so lines without a product carry
            // Guid.Empty.
            migrationBuilder.CreateTable(
                name: "document_lines",
                schema: "sales",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    CustomFields = table.Column<string>(type: "jsonb", maxLength: 256, nullable: false, defaultValueSql: "'{}'::jsonb"),
                    ProductName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    VatCode = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false, defaultValue: ""),
                    No = table.Column<int>(type: "integer", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    Description = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    Unit = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: true),
                    Quantity = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    ListPrice = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    DiscountPercent = table.Column<decimal>(type: "numeric(9,4)", precision: 9, scale: 4, nullable: false),
                    NetPrice = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    GrossPrice = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    VatRate = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    NetValue = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    VatValue = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    PriceSourceKind = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    PriceSourceText = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    Gtu = table.Column<string>(type: "character varying(8)", maxLength: 8, nullable: true),
                    Cn = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: true),
                    Pkwiu = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: true),
                    Annex15 = table.Column<bool>(type: "boolean", nullable: false),
                    CurrencyListPrice = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: true),
                    CurrencyNetPrice = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: true),
                    CurrencyGrossPrice = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: true),
                    CurrencyNetValue = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: true),
                    CurrencyVatValue = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: true),
                    DocumentId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_document_lines", x => x.Id);
                    // Lines are deleted with their document.
                    table.ForeignKey(
                        name: "FK_document_lines_documents_DocumentId",
                        column: x => x.DocumentId,
                        principalSchema: "sales",
                        principalTable: "documents",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Seeds five active shortage reasons keyed BRAK, INNE, KLIENT, USZK and WAGA. Their
            // Order values 10 to 50 sort them BRAK, USZK, KLIENT, WAGA, INNE rather than
            // alphabetically, and the steps of ten leave gaps for rows in between.
            migrationBuilder.InsertData(
                schema: "sales",
                table: "shortage_reasons",
                columns: new[] { "Code", "IsActive", "Name", "Order" },
                values: new object[,]
                {
                    { "BRAK", true, "Brak towaru", 10 },
                    { "INNE", true, "Inna przyczyna", 50 },
                    { "KLIENT", true, "Klient zrezygnował", 30 },
                    { "USZK", true, "Towar uszkodzony", 20 },
                    { "WAGA", true, "Poza tolerancją", 40 }
                });

            // PostgreSQL does not index foreign-key columns on its own. These plain indexes on
            // CustomerId let per-customer lookups, and the cascade when a customer is deleted,
            // find child rows without scanning the table.
            migrationBuilder.CreateIndex(
                name: "IX_customer_addresses_CustomerId",
                schema: "sales",
                table: "customer_addresses",
                column: "CustomerId");

            migrationBuilder.CreateIndex(
                name: "IX_customer_bank_accounts_CustomerId",
                schema: "sales",
                table: "customer_bank_accounts",
                column: "CustomerId");

            migrationBuilder.CreateIndex(
                name: "IX_customer_contacts_CustomerId",
                schema: "sales",
                table: "customer_contacts",
                column: "CustomerId");

            // Unique group code, matching HasIndex(...).IsUnique() on CustomerGroup.
            migrationBuilder.CreateIndex(
                name: "IX_customer_groups_Code",
                schema: "sales",
                table: "customer_groups",
                column: "Code",
                unique: true);

            // RecipientId is the second column of the composite key, so it gets its own index for
            // lookups and Restrict checks by recipient.
            migrationBuilder.CreateIndex(
                name: "IX_customer_recipients_RecipientId",
                schema: "sales",
                table: "customer_recipients",
                column: "RecipientId");

            // Supports the SetNull update when a group is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_customers_GroupId",
                schema: "sales",
                table: "customers",
                column: "GroupId");

            // Supports the Restrict check when a possible payer customer is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_customers_PayerId",
                schema: "sales",
                table: "customers",
                column: "PayerId");

            // Draft lines are fetched, and cascaded, by DraftId.
            migrationBuilder.CreateIndex(
                name: "IX_document_draft_lines_DraftId",
                schema: "sales",
                table: "document_draft_lines",
                column: "DraftId");

            // Document lines are fetched, and cascaded, by DocumentId.
            migrationBuilder.CreateIndex(
                name: "IX_document_lines_DocumentId",
                schema: "sales",
                table: "document_lines",
                column: "DocumentId");

            // At most one non-cancelled advance invoice per AdvancePaymentId. Cancelled rows and
            // other document types fall outside the filter, so a cancelled advance invoice can be
            // followed by a new one for the same payment. Rows with a null AdvancePaymentId never
            // collide, because NULLs count as distinct in a PostgreSQL unique index.
            migrationBuilder.CreateIndex(
                name: "IX_documents_AdvancePaymentId",
                schema: "sales",
                table: "documents",
                column: "AdvancePaymentId",
                unique: true,
                filter: "\"Type\" = 'AdvanceInvoice' AND \"CancelledAt\" IS NULL");

            // Among the three types named in the filter, at most one non-cancelled document may
            // point at a given CorrectedDocumentId, so each document has at most one live
            // successor in the chain. Cancelling that successor frees the slot. Documents of other
            // types are not limited by this index.
            migrationBuilder.CreateIndex(
                name: "IX_documents_CorrectedDocumentId_chain",
                schema: "sales",
                table: "documents",
                column: "CorrectedDocumentId",
                unique: true,
                filter: "\"Type\" IN ('Correction', 'ReceiptReturn', 'SyvarioRefund') AND \"CancelledAt\" IS NULL");

            // Documents by customer; CustomerId has no foreign key, so this index only serves
            // reads.
            migrationBuilder.CreateIndex(
                name: "IX_documents_CustomerId",
                schema: "sales",
                table: "documents",
                column: "CustomerId");

            // Document numbers are unique across all documents, cancelled ones included.
            migrationBuilder.CreateIndex(
                name: "IX_documents_Number",
                schema: "sales",
                table: "documents",
                column: "Number",
                unique: true);

            // Also backs the Restrict check when an order is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_documents_OrderId",
                schema: "sales",
                table: "documents",
                column: "OrderId");

            // OriginalDocumentId has no foreign key; the index serves finding documents by it.
            migrationBuilder.CreateIndex(
                name: "IX_documents_OriginalDocumentId",
                schema: "sales",
                table: "documents",
                column: "OriginalDocumentId");

            // Partial index that covers only rows where PaymentsBySales is true; false rows are
            // left out.
            migrationBuilder.CreateIndex(
                name: "IX_documents_PaymentsBySales",
                schema: "sales",
                table: "documents",
                column: "PaymentsBySales",
                filter: "\"PaymentsBySales\"");

            // Also backs the Restrict check when a point of sale is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_documents_PointOfSaleId",
                schema: "sales",
                table: "documents",
                column: "PointOfSaleId");

            // Composite index with SourceType first. It serves lookups by type and id together,
            // and by type alone, but not by SourceId alone.
            migrationBuilder.CreateIndex(
                name: "IX_documents_SourceType_SourceId",
                schema: "sales",
                table: "documents",
                columns: new[] { "SourceType", "SourceId" });

            // Only documents with a VatDay are indexed; null rows are left out.
            migrationBuilder.CreateIndex(
                name: "IX_documents_VatDay",
                schema: "sales",
                table: "documents",
                column: "VatDay",
                filter: "\"VatDay\" IS NOT NULL");

            // An order's history entries are found by OrderId and come back in At order without a
            // separate sort.
            migrationBuilder.CreateIndex(
                name: "IX_order_history_OrderId_At",
                schema: "sales",
                table: "order_history",
                columns: new[] { "OrderId", "At" });

            // Order lines are fetched, and cascaded, by OrderId.
            migrationBuilder.CreateIndex(
                name: "IX_order_lines_OrderId",
                schema: "sales",
                table: "order_lines",
                column: "OrderId");

            // Partial index over lines closed short only. Other lines have a null ShortageCode and
            // are left out.
            migrationBuilder.CreateIndex(
                name: "IX_order_lines_ShortageCode",
                schema: "sales",
                table: "order_lines",
                column: "ShortageCode",
                filter: "\"ShortageCode\" IS NOT NULL");

            // Shipments are fetched, and cascaded, by OrderId.
            migrationBuilder.CreateIndex(
                name: "IX_order_shipments_OrderId",
                schema: "sales",
                table: "order_shipments",
                column: "OrderId");

            // Also backs the Restrict check when a customer that still has orders is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_orders_CustomerId",
                schema: "sales",
                table: "orders",
                column: "CustomerId");

            // Plain index on the nullable DeliveryDate for date filters and sorting.
            migrationBuilder.CreateIndex(
                name: "IX_orders_DeliveryDate",
                schema: "sales",
                table: "orders",
                column: "DeliveryDate");

            // Order numbers are unique across all orders.
            migrationBuilder.CreateIndex(
                name: "IX_orders_Number",
                schema: "sales",
                table: "orders",
                column: "Number",
                unique: true);

            // Also backs the Restrict check when a point of sale is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_orders_PointOfSaleId",
                schema: "sales",
                table: "orders",
                column: "PointOfSaleId");

            // Also backs the Restrict check when a recipient customer is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_orders_RecipientId",
                schema: "sales",
                table: "orders",
                column: "RecipientId");

            // ReservationMode comes first, so the index serves an equality on the mode combined
            // with a range or sort on ReservedUntil.
            migrationBuilder.CreateIndex(
                name: "IX_orders_ReservationMode_ReservedUntil",
                schema: "sales",
                table: "orders",
                columns: new[] { "ReservationMode", "ReservedUntil" });

            // WarehouseId comes first, so the index serves filtering one warehouse's orders by
            // ReservationState.
            migrationBuilder.CreateIndex(
                name: "IX_orders_WarehouseId_ReservationState",
                schema: "sales",
                table: "orders",
                columns: new[] { "WarehouseId", "ReservationState" });

            // Payments of one document; no foreign key backs DocumentId.
            migrationBuilder.CreateIndex(
                name: "IX_payments_DocumentId",
                schema: "sales",
                table: "payments",
                column: "DocumentId");

            // Payments of one order; no foreign key backs OrderId.
            migrationBuilder.CreateIndex(
                name: "IX_payments_OrderId",
                schema: "sales",
                table: "payments",
                column: "OrderId");

            // Serves finding a user's points of sale, which the key led by PointOfSaleId cannot
            // do.
            migrationBuilder.CreateIndex(
                name: "IX_point_of_sale_users_UserId",
                schema: "sales",
                table: "point_of_sale_users",
                column: "UserId");

            // Point-of-sale codes are unique.
            migrationBuilder.CreateIndex(
                name: "IX_points_of_sale_Code",
                schema: "sales",
                table: "points_of_sale",
                column: "Code",
                unique: true);

            // Also backs the cascade from customers to portal accounts.
            migrationBuilder.CreateIndex(
                name: "IX_portal_accounts_CustomerId",
                schema: "sales",
                table: "portal_accounts",
                column: "CustomerId");

            // One portal account per e-mail. The index compares the stored text exactly, so
            // addresses differing only in case count as different unless they are normalised
            // before saving.
            migrationBuilder.CreateIndex(
                name: "IX_portal_accounts_Email",
                schema: "sales",
                table: "portal_accounts",
                column: "Email",
                unique: true);

            // Also backs the cascade from an account to its challenges.
            migrationBuilder.CreateIndex(
                name: "IX_portal_challenges_AccountId",
                schema: "sales",
                table: "portal_challenges",
                column: "AccountId");

            // A token hash identifies at most one challenge.
            migrationBuilder.CreateIndex(
                name: "IX_portal_challenges_TokenHash",
                schema: "sales",
                table: "portal_challenges",
                column: "TokenHash",
                unique: true);

            // Also backs the cascade from an account to its login tokens.
            migrationBuilder.CreateIndex(
                name: "IX_portal_login_tokens_AccountId",
                schema: "sales",
                table: "portal_login_tokens",
                column: "AccountId");

            // A token hash identifies at most one login token.
            migrationBuilder.CreateIndex(
                name: "IX_portal_login_tokens_TokenHash",
                schema: "sales",
                table: "portal_login_tokens",
                column: "TokenHash",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops the child and link tables first, then drafts, documents, portal accounts,
            // orders, customers, points of sale and customer groups, each only after every table
            // that references it. The sales schema itself is not dropped.
            migrationBuilder.DropTable(
                name: "customer_addresses",
                schema: "sales");

            migrationBuilder.DropTable(
                name: "customer_bank_accounts",
                schema: "sales");

            migrationBuilder.DropTable(
                name: "customer_contacts",
                schema: "sales");

            migrationBuilder.DropTable(
                name: "customer_recipients",
                schema: "sales");

            migrationBuilder.DropTable(
                name: "document_draft_lines",
                schema: "sales");

            // document_lines goes before documents, because its foreign key would otherwise block
            // dropping documents.
            migrationBuilder.DropTable(
                name: "document_lines",
                schema: "sales");

            migrationBuilder.DropTable(
                name: "order_history",
                schema: "sales");

            // order_lines, order_history and order_shipments all go before orders for the same
            // reason.
            migrationBuilder.DropTable(
                name: "order_lines",
                schema: "sales");

            migrationBuilder.DropTable(
                name: "order_shipments",
                schema: "sales");

            migrationBuilder.DropTable(
                name: "payments",
                schema: "sales");

            migrationBuilder.DropTable(
                name: "point_of_sale_users",
                schema: "sales");

            migrationBuilder.DropTable(
                name: "point_of_sale_warehouses",
                schema: "sales");

            // Challenges and login tokens go before portal_accounts, which they reference.
            migrationBuilder.DropTable(
                name: "portal_challenges",
                schema: "sales");

            migrationBuilder.DropTable(
                name: "portal_login_tokens",
                schema: "sales");

            migrationBuilder.DropTable(
                name: "shortage_reasons",
                schema: "sales");

            // From here on come the principal tables, starting with document_drafts now that its
            // lines are gone.
            migrationBuilder.DropTable(
                name: "document_drafts",
                schema: "sales");

            // documents goes before orders and points_of_sale, both of which it references.
            migrationBuilder.DropTable(
                name: "documents",
                schema: "sales");

            // portal_accounts goes before customers, which it references.
            migrationBuilder.DropTable(
                name: "portal_accounts",
                schema: "sales");

            // orders goes only once documents, order_lines, order_history and order_shipments are
            // gone.
            migrationBuilder.DropTable(
                name: "orders",
                schema: "sales");

            // customers goes after orders, portal_accounts and its four child tables. Its
            // self-reference through PayerId does not block dropping the table.
            migrationBuilder.DropTable(
                name: "customers",
                schema: "sales");

            // points_of_sale goes after orders, documents and its two link tables.
            migrationBuilder.DropTable(
                name: "points_of_sale",
                schema: "sales");

            // customer_groups goes last, once customers no longer references it.
            migrationBuilder.DropTable(
                name: "customer_groups",
                schema: "sales");
        }
    }
}
