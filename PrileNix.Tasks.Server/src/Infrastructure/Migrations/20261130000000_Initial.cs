/*
 * Creates the PostgreSQL schema tasks and its six tables: rules with its rule_log, and tasks with
 * the checklist, history entries and links that hang off it. Each child table is created after its
 * parent and points to it through RuleId or TaskId with a cascading delete, so removing a rule or
 * a task also removes its rows below it. Each index leads with the column its lookup filters on.
 * Down drops the four child tables first and the two parent tables last, the reverse of the order
 * the foreign keys need.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PrileNix.Tasks.Server.Infrastructure.Migrations
{
    /// <summary>
    /// The tasks schema as it stood before <see cref="TaskRuleActions"/>, which adds rules.Actions,
    /// rule_log.Actions and rule_log.Manual; dated before it so the two apply in that order.
    /// </summary>
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // This must run first because every table below is created inside this schema. It does
            // nothing when the schema already exists.
            migrationBuilder.EnsureSchema(
                name: "tasks");

            // Every character varying column has a hard length limit, so PostgreSQL rejects a
            // longer value with an error instead of cutting it; for example, a 201-character Name
            // fails. Priority is stored as text of up to 16 characters, not as a number, and
            // Conditions allows up to 20000 characters.
            migrationBuilder.CreateTable(
                name: "rules",
                schema: "tasks",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    Source = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    Priority = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    TitleTemplate = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: false),
                    AssigneeName = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: false),
                    Conditions = table.Column<string>(type: "character varying(20000)", maxLength: 20000, nullable: false),
                    Order = table.Column<int>(type: "integer", nullable: false),
                    StopProcessing = table.Column<bool>(type: "boolean", nullable: false),
                    FromContains = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    SubjectContains = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    BodyContains = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    AccountId = table.Column<Guid>(type: "uuid", nullable: true),
                    OnlyCustomers = table.Column<bool>(type: "boolean", nullable: false),
                    DescriptionTemplate = table.Column<string>(type: "character varying(4000)", maxLength: 4000, nullable: true),
                    AssigneeUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    AssigneeGroupId = table.Column<Guid>(type: "uuid", nullable: true),
                    DueInWorkingDays = table.Column<int>(type: "integer", nullable: true),
                    Category = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    AppendToThread = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedTasks = table.Column<int>(type: "integer", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedBy = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // The key is the Guid Id alone. The column has no default value, so the code
                    // that inserts a row must supply the Id.
                    table.PrimaryKey("PK_rules", x => x.Id);
                });

            // In this migration RuleId is a plain column with no foreign key to rules, so deleting
            // a rule neither removes its tasks nor is blocked by them. DueDate and DueTime are
            // separate nullable columns, so either one may be empty. Color is the only column with
            // a default: a row inserted without a Color reads None.
            migrationBuilder.CreateTable(
                name: "tasks",
                schema: "tasks",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Title = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: false),
                    Priority = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    AssigneeName = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: false),
                    AssigneeUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    AssigneeGroupId = table.Column<Guid>(type: "uuid", nullable: true),
                    AuthorName = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    AuthorId = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    ClosedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    Category = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    Color = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false, defaultValue: "None"),
                    DueDate = table.Column<DateOnly>(type: "date", nullable: true),
                    DueTime = table.Column<TimeOnly>(type: "time without time zone", nullable: true),
                    ThreadKey = table.Column<string>(type: "character varying(1100)", maxLength: 1100, nullable: true),
                    RuleId = table.Column<Guid>(type: "uuid", nullable: true),
                    SeenByAssignee = table.Column<bool>(type: "boolean", nullable: false),
                    DueNoticeOn = table.Column<DateOnly>(type: "date", nullable: true),
                    Status = table.Column<string>(type: "character varying(24)", maxLength: 24, nullable: false),
                    Description = table.Column<string>(type: "character varying(20000)", maxLength: 20000, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tasks", x => x.Id);
                });

            // Each log row belongs to exactly one rule through RuleId. TaskId is nullable and has
            // no foreign key, so an entry keeps its TaskId after that task is deleted.
            migrationBuilder.CreateTable(
                name: "rule_log",
                schema: "tasks",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    RuleId = table.Column<Guid>(type: "uuid", nullable: false),
                    Subject = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: false),
                    At = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    Outcome = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    Reason = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
                    TaskId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_rule_log", x => x.Id);
                    // Deleting a rule deletes its whole log. Without the cascade, PostgreSQL would
                    // refuse to delete a rule that still has log rows.
                    table.ForeignKey(
                        name: "FK_rule_log_rules_RuleId",
                        column: x => x.RuleId,
                        principalSchema: "tasks",
                        principalTable: "rules",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Position is a plain integer with no unique index, so nothing in the schema stops two
            // items of one task from having the same value.
            migrationBuilder.CreateTable(
                name: "task_checklist",
                schema: "tasks",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TaskId = table.Column<Guid>(type: "uuid", nullable: false),
                    Text = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: false),
                    Done = table.Column<bool>(type: "boolean", nullable: false),
                    Position = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_task_checklist", x => x.Id);
                    // Deleting a task deletes its checklist items; task_entries and task_links
                    // below use the same cascade from tasks.
                    table.ForeignKey(
                        name: "FK_task_checklist_tasks_TaskId",
                        column: x => x.TaskId,
                        principalSchema: "tasks",
                        principalTable: "tasks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // UserId is optional while UserName is required, so an entry still carries a name when
            // no user id is stored. Kind holds up to 32 characters, From and To up to 300 each,
            // and Text up to 4000.
            migrationBuilder.CreateTable(
                name: "task_entries",
                schema: "tasks",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TaskId = table.Column<Guid>(type: "uuid", nullable: false),
                    At = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: true),
                    UserName = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    Kind = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    Text = table.Column<string>(type: "character varying(4000)", maxLength: 4000, nullable: true),
                    From = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
                    To = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_task_entries", x => x.Id);
                    table.ForeignKey(
                        name: "FK_task_entries_tasks_TaskId",
                        column: x => x.TaskId,
                        principalSchema: "tasks",
                        principalTable: "tasks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // TargetId has no foreign key, so nothing in this schema checks that the target exists
            // or removes the link when the target goes away.
            migrationBuilder.CreateTable(
                name: "task_links",
                schema: "tasks",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TaskId = table.Column<Guid>(type: "uuid", nullable: false),
                    Kind = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    TargetId = table.Column<Guid>(type: "uuid", nullable: false),
                    Label = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_task_links", x => x.Id);
                    table.ForeignKey(
                        name: "FK_task_links_tasks_TaskId",
                        column: x => x.TaskId,
                        principalSchema: "tasks",
                        principalTable: "tasks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Serves reading the log in time order across all rules.
            migrationBuilder.CreateIndex(
                name: "IX_rule_log_At",
                schema: "tasks",
                table: "rule_log",
                column: "At");

            // With RuleId first and At second, this serves one rule's log in time order. It also
            // serves lookups by RuleId alone, which a cascading delete of a rule can use.
            migrationBuilder.CreateIndex(
                name: "IX_rule_log_RuleId_At",
                schema: "tasks",
                table: "rule_log",
                columns: new[] { "RuleId", "At" });

            // Finds the active or inactive rules of one Source. Because Source leads, a lookup by
            // Source alone can use this index too.
            migrationBuilder.CreateIndex(
                name: "IX_rules_Source_IsActive",
                schema: "tasks",
                table: "rules",
                columns: new[] { "Source", "IsActive" });

            // Finds one task's checklist items, including when a task delete cascades to them.
            migrationBuilder.CreateIndex(
                name: "IX_task_checklist_TaskId",
                schema: "tasks",
                table: "task_checklist",
                column: "TaskId");

            // Serves one task's history in time order, by TaskId and then At.
            migrationBuilder.CreateIndex(
                name: "IX_task_entries_TaskId_At",
                schema: "tasks",
                table: "task_entries",
                columns: new[] { "TaskId", "At" });

            // Serves the reverse lookup: every task link that points at one target, by Kind and
            // TargetId, whatever the task.
            migrationBuilder.CreateIndex(
                name: "IX_task_links_Kind_TargetId",
                schema: "tasks",
                table: "task_links",
                columns: new[] { "Kind", "TargetId" });

            // The index is unique, so a task can link a given target of a given kind only once; a
            // second identical link fails with a unique-violation error. Because TaskId leads, the
            // index also serves listing one task's links and the cascade from tasks.
            migrationBuilder.CreateIndex(
                name: "IX_task_links_TaskId_Kind_TargetId",
                schema: "tasks",
                table: "task_links",
                columns: new[] { "TaskId", "Kind", "TargetId" },
                unique: true);

            // Serves lists of one group's tasks narrowed by Status; the next two indexes do the
            // same for the assigned user and for the author. PostgreSQL indexes rows with a null
            // key as well.
            migrationBuilder.CreateIndex(
                name: "IX_tasks_AssigneeGroupId_Status",
                schema: "tasks",
                table: "tasks",
                columns: new[] { "AssigneeGroupId", "Status" });

            migrationBuilder.CreateIndex(
                name: "IX_tasks_AssigneeUserId_Status",
                schema: "tasks",
                table: "tasks",
                columns: new[] { "AssigneeUserId", "Status" });

            migrationBuilder.CreateIndex(
                name: "IX_tasks_AuthorId_Status",
                schema: "tasks",
                table: "tasks",
                columns: new[] { "AuthorId", "Status" });

            // The index is not unique, so many tasks can share one ThreadKey, and it serves
            // finding the tasks of one thread.
            migrationBuilder.CreateIndex(
                name: "IX_tasks_ThreadKey",
                schema: "tasks",
                table: "tasks",
                column: "ThreadKey");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops the child tables before rules and tasks, because PostgreSQL refuses to
            // drop a table that a remaining foreign key still references. Down leaves the tasks
            // schema itself in place.
            migrationBuilder.DropTable(
                name: "rule_log",
                schema: "tasks");

            migrationBuilder.DropTable(
                name: "task_checklist",
                schema: "tasks");

            migrationBuilder.DropTable(
                name: "task_entries",
                schema: "tasks");

            migrationBuilder.DropTable(
                name: "task_links",
                schema: "tasks");

            // rules and tasks are dropped last, once nothing references them.
            migrationBuilder.DropTable(
                name: "rules",
                schema: "tasks");

            migrationBuilder.DropTable(
                name: "tasks",
                schema: "tasks");
        }
    }
}
