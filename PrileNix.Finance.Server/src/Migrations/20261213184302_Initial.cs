/*
 * Builds the finance database schema in PostgreSQL through Entity Framework Core migrations. Up
 * creates the "finance" schema, thirteen tables with their foreign keys and check constraints, and
 * then their indexes; Down drops the same thirteen tables. Tables without foreign keys come first,
 * and each child table is created only after the table it points at. So the chain registers,
 * cash_reports, operations, allocations and every parent-to-line pair resolve in order. Money
 * columns are numeric(18,2). The nullable AccountOnWhiteList, AccountCheckRequestId and
 * AccountCheckedAt columns on operations match the three fields of a BankAccountVerification,
 * which VerifyAsync leaves as null when the list gives no answer.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PrileNix.Finance.Server.src.Migrations
{
    /// <inheritdoc />
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // EnsureSchema creates "finance" only when it is missing, so this step does not fail
            // on a database that already has the schema; every table and index below names the
            // schema explicitly instead of relying on the search path.
            migrationBuilder.EnsureSchema(
                name: "finance");

            // Customer name, tax id and address are stored as text in this row next to CustomerId,
            // with no foreign key, so nothing here keeps them in step with another table. Total is
            // numeric(18,2): PostgreSQL rounds extra decimals on store, so 1234.567 becomes
            // 1234.57, and more than 16 digits before the point fails. The xmin column of type xid
            // is marked as the row version, so Entity Framework uses it as a concurrency token: an
            // update whose loaded value no longer matches the stored one is refused as a
            // concurrency conflict.
            migrationBuilder.CreateTable(
                name: "compensations",
                schema: "finance",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Number = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    CustomerName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    CustomerId = table.Column<Guid>(type: "uuid", nullable: false),
                    CustomerTaxId = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    CustomerAddress = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    Date = table.Column<DateOnly>(type: "date", nullable: false),
                    Total = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    Status = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedBy = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    WithdrawnAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    WithdrawnBy = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    xmin = table.Column<uint>(type: "xid", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    // The Id column has no database default in this migration, so each insert has
                    // to carry its own uuid.
                    table.PrimaryKey("PK_compensations", x => x.Id);
                });

            // Code is unique through IX_cost_categories_Code, and DefaultDeduction holds at most 8
            // characters of text. IsActive is a plain flag: nothing in this schema hides or blocks
            // inactive rows.
            migrationBuilder.CreateTable(
                name: "cost_categories",
                schema: "finance",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Code = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    Name = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    DefaultDeduction = table.Column<string>(type: "character varying(8)", maxLength: 8, nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_cost_categories", x => x.Id);
                });

            // Cost documents keep their header totals (NetTotal, VatTotal, GrossTotal,
            // DeductibleVat, CostAmount) as separate non-null numeric(18,2) columns. No constraint
            // ties them to each other or to the cost_lines rows, so any agreement between them is
            // kept only by the code that writes them. SettlementId, SupplierId, CategoryId and
            // PointOfSaleId are plain uuid columns without foreign keys. CategoryName and
            // PointOfSaleName are stored copies of text.
            migrationBuilder.CreateTable(
                name: "cost_documents",
                schema: "finance",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Number = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    SourceId = table.Column<Guid>(type: "uuid", nullable: true),
                    SupplierTaxId = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    SupplierName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    SupplierNumber = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    SupplierId = table.Column<Guid>(type: "uuid", nullable: true),
                    IssueDate = table.Column<DateOnly>(type: "date", nullable: false),
                    ReceivedDate = table.Column<DateOnly>(type: "date", nullable: false),
                    VatPeriod = table.Column<DateOnly>(type: "date", nullable: false),
                    DueDate = table.Column<DateOnly>(type: "date", nullable: false),
                    PaymentMethod = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: true),
                    Description = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    PointOfSaleId = table.Column<Guid>(type: "uuid", nullable: true),
                    PointOfSaleName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    CategoryId = table.Column<Guid>(type: "uuid", nullable: true),
                    CategoryName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    NetTotal = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    VatTotal = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    GrossTotal = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    DeductibleVat = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    CostAmount = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    SettlementId = table.Column<Guid>(type: "uuid", nullable: true),
                    KsefNumber = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    Proof = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    SplitPayment = table.Column<bool>(type: "boolean", nullable: false),
                    Source = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    SourceNumber = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedBy = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    xmin = table.Column<uint>(type: "xid", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    // Cost documents use the same xmin row version as compensations, so concurrent
                    // edits of one document are detected in the same way.
                    table.PrimaryKey("PK_cost_documents", x => x.Id);
                });

            // A note's customer data is copied into the row as in compensations. Source allows 64
            // characters here against 16 in settlements, so a value that fits here may not fit
            // there.
            migrationBuilder.CreateTable(
                name: "notes",
                schema: "finance",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Kind = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    Number = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    CustomerId = table.Column<Guid>(type: "uuid", nullable: false),
                    CustomerName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    CustomerTaxId = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    CustomerAddress = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    Title = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    IssueDate = table.Column<DateOnly>(type: "date", nullable: false),
                    DueDate = table.Column<DateOnly>(type: "date", nullable: false),
                    PaymentMethod = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: true),
                    Notes = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    PointOfSaleId = table.Column<Guid>(type: "uuid", nullable: true),
                    Total = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    SettlementId = table.Column<Guid>(type: "uuid", nullable: true),
                    Source = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    SourceId = table.Column<Guid>(type: "uuid", nullable: true),
                    SourceNumber = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedBy = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    xmin = table.Column<uint>(type: "xid", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_notes", x => x.Id);
                    // Total must be strictly above zero, checked on insert and update after
                    // rounding to two places: 0.00 and -5.00 are refused, and 0.01 is the smallest
                    // value that passes.
                    table.CheckConstraint("ck_notes_total", "\"Total\" > 0");
                });

            // Registers have a unique Code of up to 10 characters, and at most one register per
            // point of sale through the filtered unique index below. "Order" is a reserved word in
            // SQL, so any hand-written SQL against this column must quote it; Entity Framework
            // quotes it by itself.
            migrationBuilder.CreateTable(
                name: "registers",
                schema: "finance",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Code = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: false),
                    Name = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    Type = table.Column<string>(type: "character varying(8)", maxLength: 8, nullable: false),
                    PointOfSaleId = table.Column<Guid>(type: "uuid", nullable: true),
                    BankAccountNumber = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    Order = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_registers", x => x.Id);
                });

            // Settlements carry an amount in the base currency plus optional foreign-currency
            // figures: Currency has room for three characters, and ExchangeRate is numeric(18,8),
            // so a rate such as 4.312567891 is stored as 4.31256789. Only Amount and SettledAmount
            // are constrained; CurrencySettled has no check against CurrencyAmount. No xmin row
            // version is declared on this table, unlike compensations, cost_documents, notes and
            // cash_reports.
            migrationBuilder.CreateTable(
                name: "settlements",
                schema: "finance",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Number = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    CustomerName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    Kind = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    Source = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    SourceDocumentId = table.Column<Guid>(type: "uuid", nullable: true),
                    CustomerId = table.Column<Guid>(type: "uuid", nullable: true),
                    CustomerTaxId = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    Description = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    IssueDate = table.Column<DateOnly>(type: "date", nullable: false),
                    DueDate = table.Column<DateOnly>(type: "date", nullable: false),
                    PaymentMethod = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: true),
                    Amount = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    SettledAmount = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    Status = table.Column<string>(type: "character varying(24)", maxLength: 24, nullable: false),
                    Currency = table.Column<string>(type: "character varying(3)", maxLength: 3, nullable: true),
                    CurrencyAmount = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: true),
                    CurrencySettled = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: true),
                    ExchangeRate = table.Column<decimal>(type: "numeric(18,8)", precision: 18, scale: 8, nullable: true),
                    PointOfSaleId = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    ExternalReference = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    AdvanceInvoiceId = table.Column<Guid>(type: "uuid", nullable: true),
                    AdvanceInvoiceNumber = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    InvoiceRequested = table.Column<bool>(type: "boolean", nullable: false),
                    AdvanceRemindedOn = table.Column<DateOnly>(type: "date", nullable: true),
                    SplitPayment = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_settlements", x => x.Id);
                    // SettledAmount must lie between zero and Amount inclusive. With Amount
                    // 500.00, a settled value of 500.00 passes and 500.01 fails. Because
                    // SettledAmount can be no lower than zero and no higher than Amount, no stored
                    // row can have a negative Amount, and Amount 0.00 is accepted only with
                    // SettledAmount 0.00. Both columns are non-null, so the check is evaluated on
                    // every row.
                    table.CheckConstraint("ck_settlements_settled", "\"SettledAmount\" >= 0 AND \"SettledAmount\" <= \"Amount\"");
                });

            // Compensation lines reference their compensation through a foreign key. ReceivableId
            // and PayableId are only indexed, with no foreign key, so the database does not check
            // that they point at existing rows. ReceivableRemaining and PayableRemaining are
            // stored amounts that no constraint relates to Amount. "Group" is a reserved word and
            // needs quoting in hand-written SQL.
            migrationBuilder.CreateTable(
                name: "compensation_lines",
                schema: "finance",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ReceivableNumber = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    PayableNumber = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    CompensationId = table.Column<Guid>(type: "uuid", nullable: false),
                    No = table.Column<int>(type: "integer", nullable: false),
                    Group = table.Column<Guid>(type: "uuid", nullable: false),
                    ReceivableId = table.Column<Guid>(type: "uuid", nullable: false),
                    PayableId = table.Column<Guid>(type: "uuid", nullable: false),
                    Amount = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    ReceivableRemaining = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    PayableRemaining = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_compensation_lines", x => x.Id);
                    // Cascade delete means that removing a compensation row removes all of its
                    // lines in the same statement, so the lines cannot outlive their compensation.
                    table.ForeignKey(
                        name: "FK_compensation_lines_compensations_CompensationId",
                        column: x => x.CompensationId,
                        principalSchema: "finance",
                        principalTable: "compensations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // An attachment stores the whole file in Content as bytea inside the row. Size is a
            // separate bigint that no constraint compares with the real byte length. The unique
            // index on DocumentId allows at most one attachment per cost document, so a second
            // insert for the same document fails.
            migrationBuilder.CreateTable(
                name: "cost_attachments",
                schema: "finance",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    DocumentId = table.Column<Guid>(type: "uuid", nullable: false),
                    FileName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    ContentType = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    Size = table.Column<long>(type: "bigint", nullable: false),
                    Content = table.Column<byte[]>(type: "bytea", nullable: false),
                    UploadedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_cost_attachments", x => x.Id);
                    // Deleting a cost document cascades to its attachment, together with its file
                    // bytes.
                    table.ForeignKey(
                        name: "FK_cost_attachments_cost_documents_DocumentId",
                        column: x => x.DocumentId,
                        principalSchema: "finance",
                        principalTable: "cost_documents",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // VatRate is numeric(5,2), so rates up to 999.99 fit and 23 is stored as 23.00.
            // VatCode is stored as text beside the rate without any check that the two agree.
            // Deduction holds at most 8 characters, like DefaultDeduction on cost_categories.
            migrationBuilder.CreateTable(
                name: "cost_lines",
                schema: "finance",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    DocumentId = table.Column<Guid>(type: "uuid", nullable: false),
                    No = table.Column<int>(type: "integer", nullable: false),
                    VatCode = table.Column<string>(type: "character varying(8)", maxLength: 8, nullable: false),
                    VatRate = table.Column<decimal>(type: "numeric(5,2)", precision: 5, scale: 2, nullable: false),
                    Net = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    Vat = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    Deduction = table.Column<string>(type: "character varying(8)", maxLength: 8, nullable: false),
                    DeductibleVat = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_cost_lines", x => x.Id);
                    // Cost lines cascade with their document, so deleting a document also removes
                    // every line whose DocumentId points at it.
                    table.ForeignKey(
                        name: "FK_cost_lines_cost_documents_DocumentId",
                        column: x => x.DocumentId,
                        principalSchema: "finance",
                        principalTable: "cost_documents",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Unlike the Total of notes, a note line's Amount has no check, so zero or negative
            // line amounts are accepted by the database.
            migrationBuilder.CreateTable(
                name: "note_lines",
                schema: "finance",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    NoteId = table.Column<Guid>(type: "uuid", nullable: false),
                    No = table.Column<int>(type: "integer", nullable: false),
                    Description = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: false),
                    Amount = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_note_lines", x => x.Id);
                    // Deleting a note cascades to its lines through NoteId.
                    table.ForeignKey(
                        name: "FK_note_lines_notes_NoteId",
                        column: x => x.NoteId,
                        principalSchema: "finance",
                        principalTable: "notes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // A cash report is a numbered period of one register: Ordinal is unique per register,
            // and ToDate and ClosedAt stay nullable for a report that is still running. No column
            // stores a closing balance. No constraint links OpeningBalance, Income, Expense or
            // OperationCount to the operations rows, and xmin guards concurrent updates of these
            // running figures.
            migrationBuilder.CreateTable(
                name: "cash_reports",
                schema: "finance",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    RegisterId = table.Column<Guid>(type: "uuid", nullable: false),
                    Ordinal = table.Column<int>(type: "integer", nullable: false),
                    Number = table.Column<string>(type: "character varying(24)", maxLength: 24, nullable: false),
                    FromDate = table.Column<DateOnly>(type: "date", nullable: false),
                    ToDate = table.Column<DateOnly>(type: "date", nullable: true),
                    OpeningBalance = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    Income = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    Expense = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    OperationCount = table.Column<int>(type: "integer", nullable: false),
                    Status = table.Column<string>(type: "character varying(8)", maxLength: 8, nullable: false),
                    OpenedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    ClosedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    xmin = table.Column<uint>(type: "xid", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_cash_reports", x => x.Id);
                    // Restrict stops the deletion of a register while any cash report still
                    // references it; the reports have to go first.
                    table.ForeignKey(
                        name: "FK_cash_reports_registers_RegisterId",
                        column: x => x.RegisterId,
                        principalSchema: "finance",
                        principalTable: "registers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // RegisterCode and RegisterType are text copies next to RegisterId, and RegisterId has
            // no foreign key of its own: the register link that the database enforces runs only
            // through ReportId and cash_reports. CounterpartyAccount holds at most 34 characters.
            // The verifier sends only the digits of the account, while this column keeps whatever
            // text is written to it.
            migrationBuilder.CreateTable(
                name: "operations",
                schema: "finance",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    RegisterId = table.Column<Guid>(type: "uuid", nullable: false),
                    RegisterCode = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: false),
                    RegisterType = table.Column<string>(type: "character varying(8)", maxLength: 8, nullable: false),
                    ReportId = table.Column<Guid>(type: "uuid", nullable: false),
                    Number = table.Column<string>(type: "character varying(48)", maxLength: 48, nullable: false),
                    Date = table.Column<DateOnly>(type: "date", nullable: false),
                    Direction = table.Column<string>(type: "character varying(8)", maxLength: 8, nullable: false),
                    Amount = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    AllocatedAmount = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    CustomerId = table.Column<Guid>(type: "uuid", nullable: true),
                    CustomerName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    Description = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    SourceDocumentId = table.Column<Guid>(type: "uuid", nullable: true),
                    CounterpartyAccount = table.Column<string>(type: "character varying(34)", maxLength: 34, nullable: true),
                    AccountOnWhiteList = table.Column<bool>(type: "boolean", nullable: true),
                    AccountCheckRequestId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    AccountCheckedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_operations", x => x.Id);
                    // AllocatedAmount must lie between zero and Amount: for an operation of
                    // 250.00, allocations may total 0.00 to 250.00, and 250.01 is refused.
                    table.CheckConstraint("ck_operations_allocated", "\"AllocatedAmount\" >= 0 AND \"AllocatedAmount\" <= \"Amount\"");
                    // Amount must be strictly positive, so the sign of the amount cannot show the
                    // direction of money; Direction is the only column here that can carry it.
                    table.CheckConstraint("ck_operations_amount", "\"Amount\" > 0");
                    // Restrict keeps a cash report from being deleted while any operation still
                    // points at it.
                    table.ForeignKey(
                        name: "FK_operations_cash_reports_ReportId",
                        column: x => x.ReportId,
                        principalSchema: "finance",
                        principalTable: "cash_reports",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // An allocation assigns part of an operation, or an amount without one when
            // OperationId is null, to a settlement. Group is an indexed uuid with no foreign key.
            // CounterpartId and CounterpartNumber are also plain columns that the database does
            // not check.
            migrationBuilder.CreateTable(
                name: "allocations",
                schema: "finance",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    SettlementId = table.Column<Guid>(type: "uuid", nullable: false),
                    Amount = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    CurrencyAmount = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: true),
                    PaidAmount = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: true),
                    Date = table.Column<DateOnly>(type: "date", nullable: false),
                    Group = table.Column<Guid>(type: "uuid", nullable: false),
                    CounterpartId = table.Column<Guid>(type: "uuid", nullable: true),
                    CounterpartNumber = table.Column<string>(type: "character varying(48)", maxLength: 48, nullable: true),
                    OperationId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_allocations", x => x.Id);
                    // Restrict blocks the deletion of an operation that still has allocations.
                    // Rows with a null OperationId are not checked against operations at all.
                    table.ForeignKey(
                        name: "FK_allocations_operations_OperationId",
                        column: x => x.OperationId,
                        principalSchema: "finance",
                        principalTable: "operations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Deleting a settlement cascades to its allocations, including those tied to
                    // an operation. The cascade does not change that operation's AllocatedAmount,
                    // which the database only keeps within zero and Amount.
                    table.ForeignKey(
                        name: "FK_allocations_settlements_SettlementId",
                        column: x => x.SettlementId,
                        principalSchema: "finance",
                        principalTable: "settlements",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The Group index serves lookups of all allocation rows that share one group value.
            migrationBuilder.CreateIndex(
                name: "IX_allocations_Group",
                schema: "finance",
                table: "allocations",
                column: "Group");

            migrationBuilder.CreateIndex(
                name: "IX_allocations_OperationId",
                schema: "finance",
                table: "allocations",
                column: "OperationId");

            migrationBuilder.CreateIndex(
                name: "IX_allocations_SettlementId",
                schema: "finance",
                table: "allocations",
                column: "SettlementId");

            // This filtered unique index allows at most one cash report with Status exactly 'Open'
            // per register. Opening a second one for the same register fails, while reports with
            // any other status are not limited. The filter compares the stored text, so it only
            // applies to the exact value 'Open'.
            migrationBuilder.CreateIndex(
                name: "ix_cash_reports_one_open",
                schema: "finance",
                table: "cash_reports",
                column: "RegisterId",
                unique: true,
                filter: "\"Status\" = 'Open'");

            // Ordinal is unique within a register: two reports of one register cannot share an
            // ordinal, but different registers can each have ordinal 1.
            migrationBuilder.CreateIndex(
                name: "IX_cash_reports_RegisterId_Ordinal",
                schema: "finance",
                table: "cash_reports",
                columns: new[] { "RegisterId", "Ordinal" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_compensation_lines_CompensationId",
                schema: "finance",
                table: "compensation_lines",
                column: "CompensationId");

            migrationBuilder.CreateIndex(
                name: "IX_compensation_lines_Group",
                schema: "finance",
                table: "compensation_lines",
                column: "Group");

            migrationBuilder.CreateIndex(
                name: "IX_compensation_lines_PayableId",
                schema: "finance",
                table: "compensation_lines",
                column: "PayableId");

            migrationBuilder.CreateIndex(
                name: "IX_compensation_lines_ReceivableId",
                schema: "finance",
                table: "compensation_lines",
                column: "ReceivableId");

            migrationBuilder.CreateIndex(
                name: "IX_compensations_CustomerId",
                schema: "finance",
                table: "compensations",
                column: "CustomerId");

            migrationBuilder.CreateIndex(
                name: "IX_compensations_Date",
                schema: "finance",
                table: "compensations",
                column: "Date");

            // Compensation numbers are unique across the table, so inserting a second compensation
            // with the same Number fails.
            migrationBuilder.CreateIndex(
                name: "IX_compensations_Number",
                schema: "finance",
                table: "compensations",
                column: "Number",
                unique: true);

            // Being unique, this index also keeps each cost document to a single attachment.
            migrationBuilder.CreateIndex(
                name: "IX_cost_attachments_DocumentId",
                schema: "finance",
                table: "cost_attachments",
                column: "DocumentId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_cost_categories_Code",
                schema: "finance",
                table: "cost_categories",
                column: "Code",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_cost_documents_IssueDate",
                schema: "finance",
                table: "cost_documents",
                column: "IssueDate");

            // The unique filter on non-null values lets any number of documents have no
            // KsefNumber, while two documents with the same non-null number are refused.
            migrationBuilder.CreateIndex(
                name: "IX_cost_documents_KsefNumber",
                schema: "finance",
                table: "cost_documents",
                column: "KsefNumber",
                unique: true,
                filter: "\"KsefNumber\" IS NOT NULL");

            // The internal Number of a cost document is unique, unlike the supplier's own number
            // below.
            migrationBuilder.CreateIndex(
                name: "IX_cost_documents_Number",
                schema: "finance",
                table: "cost_documents",
                column: "Number",
                unique: true);

            // This index is not unique, so the database accepts two cost documents with the same
            // SupplierId and SupplierNumber; it only speeds up lookups by supplier and supplier
            // number.
            migrationBuilder.CreateIndex(
                name: "IX_cost_documents_SupplierId_SupplierNumber",
                schema: "finance",
                table: "cost_documents",
                columns: new[] { "SupplierId", "SupplierNumber" });

            migrationBuilder.CreateIndex(
                name: "IX_cost_documents_VatPeriod",
                schema: "finance",
                table: "cost_documents",
                column: "VatPeriod");

            migrationBuilder.CreateIndex(
                name: "IX_cost_lines_DocumentId",
                schema: "finance",
                table: "cost_lines",
                column: "DocumentId");

            migrationBuilder.CreateIndex(
                name: "IX_note_lines_NoteId",
                schema: "finance",
                table: "note_lines",
                column: "NoteId");

            migrationBuilder.CreateIndex(
                name: "IX_notes_CustomerId",
                schema: "finance",
                table: "notes",
                column: "CustomerId");

            migrationBuilder.CreateIndex(
                name: "IX_notes_IssueDate",
                schema: "finance",
                table: "notes",
                column: "IssueDate");

            migrationBuilder.CreateIndex(
                name: "IX_notes_Number",
                schema: "finance",
                table: "notes",
                column: "Number",
                unique: true);

            // A non-unique pair index for finding notes by Source and SourceId, so several notes
            // may share the same source.
            migrationBuilder.CreateIndex(
                name: "IX_notes_Source_SourceId",
                schema: "finance",
                table: "notes",
                columns: new[] { "Source", "SourceId" });

            migrationBuilder.CreateIndex(
                name: "IX_operations_CustomerId",
                schema: "finance",
                table: "operations",
                column: "CustomerId");

            // Rows are ordered by register and then date, which serves filters on RegisterId alone
            // or on RegisterId together with a date range; a filter on Date alone cannot use the
            // leading column.
            migrationBuilder.CreateIndex(
                name: "IX_operations_RegisterId_Date",
                schema: "finance",
                table: "operations",
                columns: new[] { "RegisterId", "Date" });

            migrationBuilder.CreateIndex(
                name: "IX_operations_ReportId",
                schema: "finance",
                table: "operations",
                column: "ReportId");

            // Register codes are unique, matching the 10-character Code column.
            migrationBuilder.CreateIndex(
                name: "IX_registers_Code",
                schema: "finance",
                table: "registers",
                column: "Code",
                unique: true);

            // At most one register per PointOfSaleId; registers without a point of sale are not
            // limited by this index.
            migrationBuilder.CreateIndex(
                name: "IX_registers_PointOfSaleId",
                schema: "finance",
                table: "registers",
                column: "PointOfSaleId",
                unique: true,
                filter: "\"PointOfSaleId\" IS NOT NULL");

            // Supports queries by customer, and by customer together with status, on settlements.
            migrationBuilder.CreateIndex(
                name: "IX_settlements_CustomerId_Status",
                schema: "finance",
                table: "settlements",
                columns: new[] { "CustomerId", "Status" });

            migrationBuilder.CreateIndex(
                name: "IX_settlements_DueDate",
                schema: "finance",
                table: "settlements",
                column: "DueDate");

            // Source and ExternalReference together must be unique when a reference is present.
            // The same reference under two different Source values is allowed, and rows without a
            // reference are not limited.
            migrationBuilder.CreateIndex(
                name: "IX_settlements_Source_ExternalReference",
                schema: "finance",
                table: "settlements",
                columns: new[] { "Source", "ExternalReference" },
                unique: true,
                filter: "\"ExternalReference\" IS NOT NULL");

            // A non-unique lookup index on Source plus SourceDocumentId, kept apart from the
            // unique one below.
            migrationBuilder.CreateIndex(
                name: "IX_settlements_Source_SourceDocumentId",
                schema: "finance",
                table: "settlements",
                columns: new[] { "Source", "SourceDocumentId" });

            // SourceDocumentId must be unique across every source except 'OrderPayment'. Two
            // settlements from different non-OrderPayment sources cannot share one document id,
            // while OrderPayment rows may repeat it. Source is non-null, so the <> comparison is
            // never unknown.
            migrationBuilder.CreateIndex(
                name: "IX_settlements_SourceDocumentId",
                schema: "finance",
                table: "settlements",
                column: "SourceDocumentId",
                unique: true,
                filter: "\"SourceDocumentId\" IS NOT NULL AND \"Source\" <> 'OrderPayment'");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Allocations are dropped first because they hold foreign keys to both operations and
            // settlements, which would block dropping either of those tables.
            migrationBuilder.DropTable(
                name: "allocations",
                schema: "finance");

            // Every line table is dropped before its parent, since each line table holds the
            // foreign key that would otherwise block the parent's drop.
            migrationBuilder.DropTable(
                name: "compensation_lines",
                schema: "finance");

            migrationBuilder.DropTable(
                name: "cost_attachments",
                schema: "finance");

            migrationBuilder.DropTable(
                name: "cost_categories",
                schema: "finance");

            migrationBuilder.DropTable(
                name: "cost_lines",
                schema: "finance");

            migrationBuilder.DropTable(
                name: "note_lines",
                schema: "finance");

            // Operations go before cash_reports, which they reference through ReportId.
            migrationBuilder.DropTable(
                name: "operations",
                schema: "finance");

            migrationBuilder.DropTable(
                name: "settlements",
                schema: "finance");

            migrationBuilder.DropTable(
                name: "compensations",
                schema: "finance");

            migrationBuilder.DropTable(
                name: "cost_documents",
                schema: "finance");

            migrationBuilder.DropTable(
                name: "notes",
                schema: "finance");

            // Cash reports go before registers, which they reference with a restricting key. Down
            // does not drop the "finance" schema that Up ensured, so the schema stays in place.
            migrationBuilder.DropTable(
                name: "cash_reports",
                schema: "finance");

            migrationBuilder.DropTable(
                name: "registers",
                schema: "finance");
        }
    }
}
