/*
 * Maps the Tasks plugin's entities to tables in its schema. Each configuration names a table, caps
 * string lengths, stores enums by member name and adds indexes for the usual lookups. WorkTask is
 * the root: its links, checklist items and entries point to it through TaskId foreign keys with
 * cascade delete, so deleting a task deletes all three. Rules keep their condition and action
 * lists as JSON text rather than as mapped collections.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using PrileNix.Tasks.Contracts;
using PrileNix.Tasks.Server.Domain;

namespace PrileNix.Tasks.Server.Infrastructure;

internal sealed class WorkTaskConfiguration : IEntityTypeConfiguration<WorkTask>
{
    public void Configure(EntityTypeBuilder<WorkTask> builder)
    {
        builder.ToTable("tasks");

        builder.Property(t => t.Title).HasMaxLength(300);
        builder.Property(t => t.Description).HasMaxLength(20000);
        builder.Property(t => t.Category).HasMaxLength(100);
        // Enums converted to string are stored by member name, so renaming a member leaves
        // existing rows unreadable, and a name longer than 16 characters will not fit the column.
        // For Color, None is the sentinel: EF treats a Color of None as unset and leaves it out of
        // the insert, so the database default supplies the value. Because the default is also
        // None, the stored value is the same either way.
        builder.Property(t => t.Priority)
            .HasConversion<string>().HasMaxLength(16);
        // Цвет недавно добавлен: уже созданные задачи его не имеют, — их
        // строки миграция наполняет значением по умолчанию (None).
        builder.Property(t => t.Color)
            .HasConversion<string>().HasMaxLength(16)
            .HasDefaultValue(TaskColor.None)
            .HasSentinel(TaskColor.None);
        builder.Property(t => t.Status)
            .HasConversion<string>().HasMaxLength(24);
        builder.Property(t => t.AssigneeName).HasMaxLength(300);
        builder.Property(t => t.AuthorName).HasMaxLength(256);
        builder.Property(t => t.ThreadKey).HasMaxLength(1100);

        // Списки «мои задачи» / «задачи группы / роли» — по индексам.
        builder.HasIndex(t => new { t.AssigneeUserId, t.Status });
        builder.HasIndex(t => new { t.AssigneeGroupId, t.Status });
        builder.HasIndex(t => new { t.AuthorId, t.Status });
        builder.HasIndex(t => t.ThreadKey);

        builder.HasMany(t => t.Links).WithOne()
            .HasForeignKey(l => l.TaskId)
            .OnDelete(DeleteBehavior.Cascade);
        builder.HasMany(t => t.Checklist).WithOne()
            .HasForeignKey(c => c.TaskId)
            .OnDelete(DeleteBehavior.Cascade);
        builder.HasMany(t => t.Entries).WithOne()
            .HasForeignKey(e => e.TaskId)
            .OnDelete(DeleteBehavior.Cascade);
        // IsOpen has no column, so a LINQ query that filters on it cannot be translated to SQL.
        builder.Ignore(t => t.IsOpen);
    }
}

internal sealed class TaskLinkConfiguration : IEntityTypeConfiguration<TaskLink>
{
    public void Configure(EntityTypeBuilder<TaskLink> builder)
    {
        builder.ToTable("task_links");

        builder.Property(l => l.Kind).HasMaxLength(64);
        builder.Property(l => l.Label).HasMaxLength(300);

        // Finds the tasks linked to a given target of a given kind.
        builder.HasIndex(l => new { l.Kind, l.TargetId });
        // A task can link to the same target with the same kind only once; a second such link
        // fails on save.
        builder.HasIndex(l => new { l.TaskId, l.Kind, l.TargetId }).IsUnique();
    }
}

/// <summary>
/// The context has no set of its own for checklist items; they are reached through
/// WorkTask.Checklist.
/// </summary>
internal sealed class TaskChecklistItemConfiguration
    : IEntityTypeConfiguration<TaskChecklistItem>
{
    public void Configure(EntityTypeBuilder<TaskChecklistItem> builder)
    {
        builder.ToTable("task_checklist");

        builder.Property(c => c.Text).HasMaxLength(500);
    }
}

internal sealed class TaskEntryConfiguration : IEntityTypeConfiguration<TaskEntry>
{
    public void Configure(EntityTypeBuilder<TaskEntry> builder)
    {
        builder.ToTable("task_entries");

        builder.Property(e => e.UserName).HasMaxLength(256);
        builder.Property(e => e.Kind).HasConversion<string>().HasMaxLength(32);
        builder.Property(e => e.Text).HasMaxLength(4000);
        builder.Property(e => e.From).HasMaxLength(300);
        builder.Property(e => e.To).HasMaxLength(300);

        // Lets one task's entries be read in time order without a separate sort.
        builder.HasIndex(e => new { e.TaskId, e.At });
    }
}

internal sealed class TaskRuleConfiguration : IEntityTypeConfiguration<TaskRule>
{
    public void Configure(EntityTypeBuilder<TaskRule> builder)
    {
        builder.ToTable("rules");

        builder.Property(r => r.Name).HasMaxLength(200);
        builder.Property(r => r.Source).HasMaxLength(100);
        builder.Property(r => r.FromContains).HasMaxLength(500);
        builder.Property(r => r.SubjectContains).HasMaxLength(500);
        builder.Property(r => r.BodyContains).HasMaxLength(500);
        builder.Property(r => r.TitleTemplate).HasMaxLength(300);
        builder.Property(r => r.DescriptionTemplate).HasMaxLength(4000);
        builder.Property(r => r.AssigneeName).HasMaxLength(300);
        builder.Property(r => r.Priority).HasConversion<string>().HasMaxLength(16);
        builder.Property(r => r.Category).HasMaxLength(100);
        builder.Property(r => r.CreatedBy).HasMaxLength(256);

        // Списки в JSON (условия, действия) — в колонках текстом; сами
        // списки в модель не входят.
        builder.Property(r => r.ConditionsJson).HasColumnName("Conditions")
            .HasMaxLength(20000);
        // Only ConditionsJson is stored, so a change to the Conditions list reaches the database
        // only once it is reflected in that string. The same holds for Actions and ActionsJson.
        builder.Ignore(r => r.Conditions);
        builder.Property(r => r.ActionsJson).HasColumnName("Actions")
            .HasMaxLength(10000);
        builder.Ignore(r => r.Actions);

        // Supports picking the active rules for a single source.
        builder.HasIndex(r => new { r.Source, r.IsActive });
    }
}
