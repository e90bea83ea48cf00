/*
 * Extends the task rules schema so that each rule stores a list of actions and each rule log entry
 * records its actions and whether the run was manual. Up adds three columns to existing tables,
 * and Down drops those same three columns. BuildTargetModel records the whole model as it stands
 * once this migration has run. EF Core compares that model against the current DbContext when the
 * next migration is created, so it must match the entity configuration exactly.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

using PrileNix.Tasks.Server.Infrastructure;

#nullable disable

namespace PrileNix.Tasks.Server.Infrastructure.Migrations;

/// <summary>
/// The DbContext attribute binds this migration to TasksDbContext. The Migration id fixes where it
/// sits in the ordered chain, and EF Core writes that id to the migrations history table once the
/// migration is applied.
/// </summary>
[DbContext(typeof(TasksDbContext))]
[Migration("20261130065854_TaskRuleActions")]
public class TaskRuleActions : Migration
{
    #region Methods: Protected

    /// <summary>
    /// Only the second Actions column may be null. The other two get database defaults so that rows
    /// already in the tables receive a value. PostgreSQL rejects adding a NOT NULL column without a
    /// default to a table that already has rows.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Existing rules get the literal [] as their value, so code that reads ActionsJson finds
        // an empty list instead of null. The 10000 length must stay equal to the HasMaxLength on
        // ActionsJson in the rules entity below, or the next migration will see a difference.
        _ = migrationBuilder.AddColumn<string>(
            name: "Actions",
            schema: "tasks",
            table: "rules",
            type: "character varying(10000)",
            maxLength: 10000,
            nullable: false,
            defaultValue: "[]");

        // This column is nullable, so log rows written before this migration keep null here. Its
        // 4000 limit is smaller than the rules column and matches the TaskRuleLogEntry mapping
        // below.
        _ = migrationBuilder.AddColumn<string>(
            name: "Actions",
            schema: "tasks",
            table: "rule_log",
            type: "character varying(4000)",
            maxLength: 4000,
            nullable: true);

        // Existing log rows are backfilled with false, so every earlier entry reads as not manual.
        _ = migrationBuilder.AddColumn<bool>(
            name: "Manual",
            schema: "tasks",
            table: "rule_log",
            type: "boolean",
            nullable: false,
            defaultValue: false);
    }

    /// <summary>
    /// Down reverses Up column by column. Anything stored in the three columns is lost on rollback.
    /// No index or foreign key refers to them, so the order of the drops does not matter.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        _ = migrationBuilder.DropColumn(
            name: "Actions",
            schema: "tasks",
            table: "rules");

        _ = migrationBuilder.DropColumn(
            name: "Actions",
            schema: "tasks",
            table: "rule_log");

        _ = migrationBuilder.DropColumn(
            name: "Manual",
            schema: "tasks",
            table: "rule_log");
    }

    /// <summary>
    /// Entities are named by string rather than by CLR type, so this snapshot still builds if the
    /// domain classes are renamed or moved. Column types, lengths, keys and indexes here are what
    /// EF Core diffs against the next time a migration is added.
    /// </summary>
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
        // The default schema means tables without an explicit schema land in tasks. The 63 limit
        // is PostgreSQL's identifier length, which EF Core uses when it truncates generated
        // constraint and index names.
        _ = modelBuilder
            .HasDefaultSchema("tasks")
            .HasAnnotation("ProductVersion", "10.0.15")
            .HasAnnotation("Relational:MaxIdentifierLength", 63);

        // This is the Npgsql convention for integer key generation. Every key in this model is a
        // uuid, so no column shown here uses it.
        _ = NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

        // For a Guid key, ValueGeneratedOnAdd means EF Core creates the id on the client when the
        // entity is added, not the database. The TaskId index backs the cascade foreign key that
        // is configured further down.
        _ = modelBuilder.Entity("PrileNix.Tasks.Server.Domain.TaskChecklistItem", b =>
        {
            _ = b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

            _ = b.Property<bool>("Done")
                        .HasColumnType("boolean");

            _ = b.Property<int>("Position")
                        .HasColumnType("integer");

            _ = b.Property<Guid>("TaskId")
                        .HasColumnType("uuid");

            _ = b.Property<string>("Text")
                        .IsRequired()
                        .HasMaxLength(500)
                        .HasColumnType("character varying(500)");

            _ = b.HasKey("Id");

            _ = b.HasIndex("TaskId");

            _ = b.ToTable("task_checklist", "tasks");
        });

        // The composite (TaskId, At) index serves reading one task's entries in time order. UserId
        // is nullable while UserName is required, so an entry always carries a display name even
        // when no user id exists.
        _ = modelBuilder.Entity("PrileNix.Tasks.Server.Domain.TaskEntry", b =>
        {
            _ = b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

            _ = b.Property<DateTimeOffset>("At")
                        .HasColumnType("timestamp with time zone");

            _ = b.Property<string>("From")
                        .HasMaxLength(300)
                        .HasColumnType("character varying(300)");

            _ = b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)");

            _ = b.Property<Guid>("TaskId")
                        .HasColumnType("uuid");

            _ = b.Property<string>("Text")
                        .HasMaxLength(4000)
                        .HasColumnType("character varying(4000)");

            _ = b.Property<string>("To")
                        .HasMaxLength(300)
                        .HasColumnType("character varying(300)");

            _ = b.Property<Guid?>("UserId")
                        .HasColumnType("uuid");

            _ = b.Property<string>("UserName")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)");

            _ = b.HasKey("Id");

            _ = b.HasIndex("TaskId", "At");

            _ = b.ToTable("task_entries", "tasks");
        });

        // The unique index on (TaskId, Kind, TargetId) makes a second link from the same task to
        // the same target of the same kind fail on insert. The separate (Kind, TargetId) index
        // supports looking up tasks from the target side.
        _ = modelBuilder.Entity("PrileNix.Tasks.Server.Domain.TaskLink", b =>
        {
            _ = b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

            _ = b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)");

            _ = b.Property<string>("Label")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("character varying(300)");

            _ = b.Property<Guid>("TargetId")
                        .HasColumnType("uuid");

            _ = b.Property<Guid>("TaskId")
                        .HasColumnType("uuid");

            _ = b.HasKey("Id");

            _ = b.HasIndex("Kind", "TargetId");

            _ = b.HasIndex("TaskId", "Kind", "TargetId")
                        .IsUnique();

            _ = b.ToTable("task_links", "tasks");
        });

        // Unlike the checklist, entry and link entities, Id has no ValueGeneratedOnAdd here.
        // Callers must therefore assign the Guid before saving, and the same holds for
        // TaskRuleLogEntry and WorkTask.
        _ = modelBuilder.Entity("PrileNix.Tasks.Server.Domain.TaskRule", b =>
        {
            _ = b.Property<Guid>("Id")
                        .HasColumnType("uuid");

            _ = b.Property<Guid?>("AccountId")
                        .HasColumnType("uuid");

            // The CLR property ActionsJson maps to the column Actions that Up adds. Renaming
            // either side without the other would produce a new migration.
            _ = b.Property<string>("ActionsJson")
                        .IsRequired()
                        .HasMaxLength(10000)
                        .HasColumnType("character varying(10000)")
                        .HasColumnName("Actions");

            _ = b.Property<bool>("AppendToThread")
                        .HasColumnType("boolean");

            _ = b.Property<Guid?>("AssigneeGroupId")
                        .HasColumnType("uuid");

            _ = b.Property<string>("AssigneeName")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("character varying(300)");

            _ = b.Property<Guid?>("AssigneeUserId")
                        .HasColumnType("uuid");

            _ = b.Property<string>("BodyContains")
                        .HasMaxLength(500)
                        .HasColumnType("character varying(500)");

            _ = b.Property<string>("Category")
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

            // Conditions follows the same property-to-column renaming as Actions, with twice the
            // length limit.
            _ = b.Property<string>("ConditionsJson")
                        .IsRequired()
                        .HasMaxLength(20000)
                        .HasColumnType("character varying(20000)")
                        .HasColumnName("Conditions");

            _ = b.Property<DateTimeOffset>("CreatedAt")
                        .HasColumnType("timestamp with time zone");

            _ = b.Property<string>("CreatedBy")
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)");

            _ = b.Property<int>("CreatedTasks")
                        .HasColumnType("integer");

            _ = b.Property<string>("DescriptionTemplate")
                        .HasMaxLength(4000)
                        .HasColumnType("character varying(4000)");

            // The value is nullable, so null is distinct from zero here.
            _ = b.Property<int?>("DueInWorkingDays")
                        .HasColumnType("integer");

            _ = b.Property<string>("FromContains")
                        .HasMaxLength(500)
                        .HasColumnType("character varying(500)");

            _ = b.Property<bool>("IsActive")
                        .HasColumnType("boolean");

            _ = b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("character varying(200)");

            _ = b.Property<bool>("OnlyCustomers")
                        .HasColumnType("boolean");

            _ = b.Property<int>("Order")
                        .HasColumnType("integer");

            _ = b.Property<string>("Priority")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)");

            _ = b.Property<string>("Source")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

            _ = b.Property<bool>("StopProcessing")
                        .HasColumnType("boolean");

            _ = b.Property<string>("SubjectContains")
                        .HasMaxLength(500)
                        .HasColumnType("character varying(500)");

            _ = b.Property<string>("TitleTemplate")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("character varying(300)");

            _ = b.HasKey("Id");

            // The (Source, IsActive) index supports selecting the active rules for one source.
            _ = b.HasIndex("Source", "IsActive");

            _ = b.ToTable("rules", "tasks");
        });

        // Log entries reference their rule through RuleId, and the relationship below deletes them
        // along with the rule.
        _ = modelBuilder.Entity("PrileNix.Tasks.Server.Domain.TaskRuleLogEntry", b =>
        {
            _ = b.Property<Guid>("Id")
                        .HasColumnType("uuid");

            // This side of Actions has no IsRequired, matching the nullable column that Up
            // creates.
            _ = b.Property<string>("ActionsJson")
                        .HasMaxLength(4000)
                        .HasColumnType("character varying(4000)")
                        .HasColumnName("Actions");

            _ = b.Property<DateTimeOffset>("At")
                        .HasColumnType("timestamp with time zone");

            _ = b.Property<bool>("Manual")
                        .HasColumnType("boolean");

            _ = b.Property<string>("Outcome")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)");

            _ = b.Property<string>("Reason")
                        .HasMaxLength(300)
                        .HasColumnType("character varying(300)");

            _ = b.Property<Guid>("RuleId")
                        .HasColumnType("uuid");

            _ = b.Property<string>("Subject")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("character varying(300)");

            _ = b.Property<Guid?>("TaskId")
                        .HasColumnType("uuid");

            _ = b.HasKey("Id");

            // The At index alone serves time-ordered reads across all rules. The (RuleId, At)
            // index serves the history of a single rule.
            _ = b.HasIndex("At");

            _ = b.HasIndex("RuleId", "At");

            _ = b.ToTable("rule_log", "tasks");
        });

        _ = modelBuilder.Entity("PrileNix.Tasks.Server.Domain.WorkTask", b =>
        {
            _ = b.Property<Guid>("Id")
                        .HasColumnType("uuid");

            _ = b.Property<Guid?>("AssigneeGroupId")
                        .HasColumnType("uuid");

            _ = b.Property<string>("AssigneeName")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("character varying(300)");

            _ = b.Property<Guid?>("AssigneeUserId")
                        .HasColumnType("uuid");

            _ = b.Property<Guid?>("AuthorId")
                        .HasColumnType("uuid");

            _ = b.Property<string>("AuthorName")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)");

            _ = b.Property<string>("Category")
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

            _ = b.Property<DateTimeOffset?>("ClosedAt")
                        .HasColumnType("timestamp with time zone");

            // Because of HasDefaultValue, when Color is null on insert EF Core omits the column
            // and PostgreSQL stores None. The property is still required, so the database never
            // holds null there.
            _ = b.Property<string>("Color")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("character varying(16)")
                        .HasMaxLength(16)
                        .HasDefaultValue("None");

            _ = b.Property<DateTimeOffset>("CreatedAt")
                        .HasColumnType("timestamp with time zone");

            _ = b.Property<string>("Description")
                        .HasMaxLength(20000)
                        .HasColumnType("character varying(20000)");

            _ = b.Property<DateOnly?>("DueDate")
                        .HasColumnType("date");

            _ = b.Property<DateOnly?>("DueNoticeOn")
                        .HasColumnType("date");

            _ = b.Property<TimeOnly?>("DueTime")
                        .HasColumnType("time without time zone");

            _ = b.Property<string>("Priority")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)");

            // No relationship is configured for RuleId below, so it is a plain uuid column without
            // a foreign key to rules.
            _ = b.Property<Guid?>("RuleId")
                        .HasColumnType("uuid");

            _ = b.Property<bool>("SeenByAssignee")
                        .HasColumnType("boolean");

            _ = b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(24)
                        .HasColumnType("character varying(24)");

            // ThreadKey is indexed just below, which supports finding the task that belongs to a
            // given thread.
            _ = b.Property<string>("ThreadKey")
                        .HasMaxLength(1100)
                        .HasColumnType("character varying(1100)");

            _ = b.Property<string>("Title")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("character varying(300)");

            _ = b.Property<DateTimeOffset>("UpdatedAt")
                        .HasColumnType("timestamp with time zone");

            _ = b.HasKey("Id");

            _ = b.HasIndex("ThreadKey");

            // Each of these three indexes pairs a person or group column with Status, which serves
            // listing one assignee's or author's tasks filtered by status.
            _ = b.HasIndex("AssigneeGroupId", "Status");

            _ = b.HasIndex("AssigneeUserId", "Status");

            _ = b.HasIndex("AuthorId", "Status");

            _ = b.ToTable("tasks", "tasks");
        });

        // Relationships are declared after all entities exist. Deleting a WorkTask makes the
        // database remove its checklist rows, and IsRequired makes TaskId non-nullable.
        _ = modelBuilder.Entity("PrileNix.Tasks.Server.Domain.TaskChecklistItem", b =>
        {
            _ = b.HasOne("PrileNix.Tasks.Server.Domain.WorkTask", null)
                        .WithMany("Checklist")
                        .HasForeignKey("TaskId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
        });

        // Task entries follow the same required cascade as the checklist, attached through the
        // WorkTask navigation Entries.
        _ = modelBuilder.Entity("PrileNix.Tasks.Server.Domain.TaskEntry", b =>
        {
            _ = b.HasOne("PrileNix.Tasks.Server.Domain.WorkTask", null)
                        .WithMany("Entries")
                        .HasForeignKey("TaskId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
        });

        // Links cascade as well, so the unique index above never outlives its task.
        _ = modelBuilder.Entity("PrileNix.Tasks.Server.Domain.TaskLink", b =>
        {
            _ = b.HasOne("PrileNix.Tasks.Server.Domain.WorkTask", null)
                        .WithMany("Links")
                        .HasForeignKey("TaskId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
        });

        // WithMany() with no name and the null navigation mean neither class holds a reference to
        // the other. Deleting a rule still removes all its log rows through the cascade.
        _ = modelBuilder.Entity("PrileNix.Tasks.Server.Domain.TaskRuleLogEntry", b =>
        {
            _ = b.HasOne("PrileNix.Tasks.Server.Domain.TaskRule", null)
                        .WithMany()
                        .HasForeignKey("RuleId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
        });

        // These are the three collection navigations on WorkTask that the relationships above
        // point to by name. Each name must match a member of WorkTask for the model to build.
        _ = modelBuilder.Entity("PrileNix.Tasks.Server.Domain.WorkTask", b =>
        {
            _ = b.Navigation("Checklist");

            _ = b.Navigation("Entries");

            _ = b.Navigation("Links");
        });
    }

    #endregion
}
