/*
 * Describes the PostgreSQL shape that the task entities map to through Npgsql: the tasks schema,
 * one table per entity, each column's type and length cap, and the keys, indexes and foreign keys.
 * EF Core compares this recorded model with the current model from TasksDbContext to work out what
 * schema change a new migration needs, so it must match what the database holds. BuildModel first
 * declares each entity's columns and indexes. A second pass then wires the child tables to their
 * parents, and a last block names the WorkTask collections those relationships run through.
 * Enum-typed domain properties such as Priority, Status and Color appear here as bounded varchar
 * columns, so they are stored as text.
 */
#pragma warning disable 1591
using Microsoft.EntityFrameworkCore;

namespace PrileNix.Tasks.Server.Infrastructure.Migrations
{
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::PrileNix.Tasks.Server.Infrastructure.TasksDbContext))]
    partial class TasksDbContextModelSnapshot : global::Microsoft.EntityFrameworkCore.Infrastructure.ModelSnapshot
    {
        /// <summary>
        /// Entity types are referenced by their full names as strings and properties by name, so
        /// renaming a domain class or property changes what this model describes.
        /// </summary>
        protected override void BuildModel(global::Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Every table below lands in the tasks schema; 63 is PostgreSQL's identifier length
            // limit, which EF respects when it shortens long names it builds for keys and indexes.
            modelBuilder
                .HasDefaultSchema("tasks")
                .HasAnnotation("ProductVersion", "10.0.15")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            // Sets identity-by-default as the strategy for integer keys generated on add; every
            // key in this model is a uuid, so no column here takes it.
            global::Microsoft.EntityFrameworkCore.NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

            // Checklist items: Text is required and capped at 500 characters, and Position is a
            // plain integer with no index or uniqueness, so the database keeps no ordering rule of
            // its own.
            modelBuilder.Entity("PrileNix.Tasks.Server.Domain.TaskChecklistItem", b =>
                {
                    // ValueGeneratedOnAdd on a Guid key makes EF create a value only when Id is
                    // still Guid.Empty at add time; the domain classes set a CreateVersion7 value
                    // in their initialisers, so that one is normally inserted.
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<bool>("Done")
                        .HasColumnType("boolean");

                    b.Property<int>("Position")
                        .HasColumnType("integer");

                    b.Property<global::System.Guid>("TaskId")
                        .HasColumnType("uuid");

                    b.Property<string>("Text")
                        .IsRequired()
                        .HasMaxLength(500)
                        .HasColumnType("character varying(500)");

                    b.HasKey("Id");

                    // The TaskId index serves loading one task's checklist and the cascade delete
                    // from the tasks table.
                    b.HasIndex("TaskId");

                    b.ToTable("task_checklist", "tasks");
                });

            // Thread entries: these caps line up with WorkTask.Log, which clips Text to 4000 and
            // From and To to 300 before adding, so a 4500-character text is stored as its first
            // 4000 characters.
            modelBuilder.Entity("PrileNix.Tasks.Server.Domain.TaskEntry", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<global::System.DateTimeOffset>("At")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("From")
                        .HasMaxLength(300)
                        .HasColumnType("character varying(300)");

                    // Kind holds the entry kind as text of at most 32 characters, so every
                    // TaskEntryKind name has to fit in that length.
                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)");

                    b.Property<global::System.Guid>("TaskId")
                        .HasColumnType("uuid");

                    b.Property<string>("Text")
                        .HasMaxLength(4000)
                        .HasColumnType("character varying(4000)");

                    b.Property<string>("To")
                        .HasMaxLength(300)
                        .HasColumnType("character varying(300)");

                    b.Property<global::System.Guid?>("UserId")
                        .HasColumnType("uuid");

                    // UserName is required and limited to 256 characters; Log stores it as given
                    // rather than clipping it.
                    b.Property<string>("UserName")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)");

                    b.HasKey("Id");

                    // The composite index on TaskId then At lets a task's thread be read in time
                    // order without a separate sort.
                    b.HasIndex("TaskId", "At");

                    b.ToTable("task_entries", "tasks");
                });

            // Task links: a link is stored as target id plus label, and Log's sibling AddLink
            // clips Label to 300, matching the column below.
            modelBuilder.Entity("PrileNix.Tasks.Server.Domain.TaskLink", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)");

                    b.Property<string>("Label")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("character varying(300)");

                    b.Property<global::System.Guid>("TargetId")
                        .HasColumnType("uuid");

                    b.Property<global::System.Guid>("TaskId")
                        .HasColumnType("uuid");

                    b.HasKey("Id");

                    // The index on Kind then TargetId serves queries that start from a linked
                    // record and look for the tasks pointing at it.
                    b.HasIndex("Kind", "TargetId");

                    // Unique on task, kind and target: the same rule AddLink checks against the
                    // loaded Links list, held here in the database so a duplicate that bypasses
                    // that check is rejected on save. The same record linked to one task under two
                    // different kinds is still allowed.
                    b.HasIndex("TaskId", "Kind", "TargetId")
                        .IsUnique();

                    b.ToTable("task_links", "tasks");
                });

            // Rule definitions: Id has no value generation, so EF inserts whatever the entity
            // carries and the key must be set before the rule is added.
            modelBuilder.Entity("PrileNix.Tasks.Server.Domain.TaskRule", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .HasColumnType("uuid");

                    b.Property<global::System.Guid?>("AccountId")
                        .HasColumnType("uuid");

                    // ActionsJson and ConditionsJson are stored in columns named Actions and
                    // Conditions; their 10000 and 20000 character caps bound the serialised JSON
                    // text.
                    b.Property<string>("ActionsJson")
                        .IsRequired()
                        .HasMaxLength(10000)
                        .HasColumnType("character varying(10000)")
                        .HasColumnName("Actions");

                    b.Property<bool>("AppendToThread")
                        .HasColumnType("boolean");

                    b.Property<global::System.Guid?>("AssigneeGroupId")
                        .HasColumnType("uuid");

                    b.Property<string>("AssigneeName")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("character varying(300)");

                    b.Property<global::System.Guid?>("AssigneeUserId")
                        .HasColumnType("uuid");

                    b.Property<string>("BodyContains")
                        .HasMaxLength(500)
                        .HasColumnType("character varying(500)");

                    b.Property<string>("Category")
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    b.Property<string>("ConditionsJson")
                        .IsRequired()
                        .HasMaxLength(20000)
                        .HasColumnType("character varying(20000)")
                        .HasColumnName("Conditions");

                    b.Property<global::System.DateTimeOffset>("CreatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("CreatedBy")
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)");

                    b.Property<int>("CreatedTasks")
                        .HasColumnType("integer");

                    b.Property<string>("DescriptionTemplate")
                        .HasMaxLength(4000)
                        .HasColumnType("character varying(4000)");

                    b.Property<int?>("DueInWorkingDays")
                        .HasColumnType("integer");

                    b.Property<string>("FromContains")
                        .HasMaxLength(500)
                        .HasColumnType("character varying(500)");

                    b.Property<bool>("IsActive")
                        .HasColumnType("boolean");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("character varying(200)");

                    b.Property<bool>("OnlyCustomers")
                        .HasColumnType("boolean");

                    b.Property<int>("Order")
                        .HasColumnType("integer");

                    b.Property<string>("Priority")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)");

                    b.Property<string>("Source")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    b.Property<bool>("StopProcessing")
                        .HasColumnType("boolean");

                    b.Property<string>("SubjectContains")
                        .HasMaxLength(500)
                        .HasColumnType("character varying(500)");

                    b.Property<string>("TitleTemplate")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("character varying(300)");

                    b.HasKey("Id");

                    // The index on Source then IsActive fits looking up the active rules for one
                    // source.
                    b.HasIndex("Source", "IsActive");

                    b.ToTable("rules", "tasks");
                });

            // Rule log: TaskId is a nullable uuid with no foreign key, so a log row is tied to its
            // rule by a real relationship but only records which task it concerned.
            modelBuilder.Entity("PrileNix.Tasks.Server.Domain.TaskRuleLogEntry", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .HasColumnType("uuid");

                    b.Property<string>("ActionsJson")
                        .HasMaxLength(4000)
                        .HasColumnType("character varying(4000)")
                        .HasColumnName("Actions");

                    b.Property<global::System.DateTimeOffset>("At")
                        .HasColumnType("timestamp with time zone");

                    b.Property<bool>("Manual")
                        .HasColumnType("boolean");

                    b.Property<string>("Outcome")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)");

                    b.Property<string>("Reason")
                        .HasMaxLength(300)
                        .HasColumnType("character varying(300)");

                    b.Property<global::System.Guid>("RuleId")
                        .HasColumnType("uuid");

                    b.Property<string>("Subject")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("character varying(300)");

                    b.Property<global::System.Guid?>("TaskId")
                        .HasColumnType("uuid");

                    b.HasKey("Id");

                    b.HasIndex("At");

                    // RuleId then At serves reading one rule's history in time order, while the
                    // separate At index serves log-wide queries by time.
                    b.HasIndex("RuleId", "At");

                    b.ToTable("rule_log", "tasks");
                });

            // The task table; Id has no value generation here either, so the key set on the
            // aggregate before adding is the one stored.
            modelBuilder.Entity("PrileNix.Tasks.Server.Domain.WorkTask", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .HasColumnType("uuid");

                    b.Property<global::System.Guid?>("AssigneeGroupId")
                        .HasColumnType("uuid");

                    b.Property<string>("AssigneeName")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("character varying(300)");

                    b.Property<global::System.Guid?>("AssigneeUserId")
                        .HasColumnType("uuid");

                    b.Property<global::System.Guid?>("AuthorId")
                        .HasColumnType("uuid");

                    b.Property<string>("AuthorName")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)");

                    b.Property<string>("Category")
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    b.Property<global::System.DateTimeOffset?>("ClosedAt")
                        .HasColumnType("timestamp with time zone");

                    // Color is text with a database default of None; marked ValueGeneratedOnAdd
                    // with that default, it is left out of an insert when the property holds its
                    // CLR default, and the database fills in None.
                    b.Property<string>("Color")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)")
                        .HasDefaultValue("None");

                    b.Property<global::System.DateTimeOffset>("CreatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("Description")
                        .HasMaxLength(20000)
                        .HasColumnType("character varying(20000)");

                    // DueDate and DueTime use date and time without time zone, matching the
                    // domain's wall-clock due date; DueNoticeOn is a date as well, one notice day
                    // per task.
                    b.Property<global::System.DateOnly?>("DueDate")
                        .HasColumnType("date");

                    b.Property<global::System.DateOnly?>("DueNoticeOn")
                        .HasColumnType("date");

                    b.Property<global::System.TimeOnly?>("DueTime")
                        .HasColumnType("time without time zone");

                    b.Property<string>("Priority")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)");

                    b.Property<global::System.Guid?>("RuleId")
                        .HasColumnType("uuid");

                    b.Property<bool>("SeenByAssignee")
                        .HasColumnType("boolean");

                    // Status is text of at most 24 characters; WorkTask.SetStatus writes it
                    // together with ClosedAt, which becomes null whenever the new status counts as
                    // open.
                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(24)
                        .HasColumnType("character varying(24)");

                    // ThreadKey allows 1100 characters and is indexed, which serves finding a task
                    // a rule created by its thread key; manual tasks leave it null.
                    b.Property<string>("ThreadKey")
                        .HasMaxLength(1100)
                        .HasColumnType("character varying(1100)");

                    b.Property<string>("Title")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("character varying(300)");

                    b.Property<global::System.DateTimeOffset>("UpdatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("Id");

                    b.HasIndex("ThreadKey");

                    // These three indexes pair assignee group, assignee user and author each with
                    // Status, fitting per-group and per-person task lists filtered by status.
                    b.HasIndex("AssigneeGroupId", "Status");

                    b.HasIndex("AssigneeUserId", "Status");

                    b.HasIndex("AuthorId", "Status");

                    b.ToTable("tasks", "tasks");
                });

            // Second pass, relationships: a checklist row requires its task and is deleted with it
            // by cascade.
            modelBuilder.Entity("PrileNix.Tasks.Server.Domain.TaskChecklistItem", b =>
                {
                    b.HasOne("PrileNix.Tasks.Server.Domain.WorkTask", null)
                        .WithMany("Checklist")
                        .HasForeignKey("TaskId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Thread entries likewise require a task and go with it when the task row is deleted.
            modelBuilder.Entity("PrileNix.Tasks.Server.Domain.TaskEntry", b =>
                {
                    b.HasOne("PrileNix.Tasks.Server.Domain.WorkTask", null)
                        .WithMany("Entries")
                        .HasForeignKey("TaskId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Links are owned the same way, so removing a task removes its link rows but never the
            // linked target records, which have no foreign key here.
            modelBuilder.Entity("PrileNix.Tasks.Server.Domain.TaskLink", b =>
                {
                    b.HasOne("PrileNix.Tasks.Server.Domain.WorkTask", null)
                        .WithMany("Links")
                        .HasForeignKey("TaskId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Deleting a rule cascades to its log rows; the rule has no navigation back to them,
            // so they are reached only by querying on RuleId.
            modelBuilder.Entity("PrileNix.Tasks.Server.Domain.TaskRuleLogEntry", b =>
                {
                    b.HasOne("PrileNix.Tasks.Server.Domain.TaskRule", null)
                        .WithMany()
                        .HasForeignKey("RuleId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Names the three collection properties on WorkTask as the navigations for the
            // relationships above, so EF loads and tracks Checklist, Entries and Links through
            // them.
            modelBuilder.Entity("PrileNix.Tasks.Server.Domain.WorkTask", b =>
                {
                    b.Navigation("Checklist");

                    b.Navigation("Entries");

                    b.Navigation("Links");
                });
#pragma warning restore 612, 618
        }
    }
}
