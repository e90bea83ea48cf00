using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using PrileNix.Contracts.Server;
using PrileNix.Tasks.Contracts;
using PrileNix.Tasks.Server.Domain;

namespace PrileNix.Tasks.Server.Infrastructure;

/// <summary>
/// DbContext плагина Tasks. Владеет схемой <c>tasks</c>. Соединение и «сессия»
/// (пользователь БД / роли) — хоста, приходят через DI: плагин схемой и
/// connection-строкой не занимается.
/// </summary>
public sealed class TasksDbContext : PluginDbContext
{
    public TasksDbContext(IDbSession session) : base(session) { }

    /// <summary>
    /// Changing the schema name needs a migration that moves every table of the add-on.
    /// </summary>
    public override string Schema => "tasks";

    public DbSet<WorkTask> Tasks => Set<WorkTask>();

    public DbSet<TaskLink> Links => Set<TaskLink>();

    public DbSet<TaskEntry> Entries => Set<TaskEntry>();

    public DbSet<TaskRule> Rules => Set<TaskRule>();

    public DbSet<TaskRuleLogEntry> RuleLog => Set<TaskRuleLogEntry>();
}

internal sealed class TaskRuleLogConfiguration : IEntityTypeConfiguration<TaskRuleLogEntry>
{
    public void Configure(EntityTypeBuilder<TaskRuleLogEntry> builder)
    {
        builder.ToTable("rule_log");

        builder.Property(l => l.Subject).HasMaxLength(300);
        // Stored by enum member name, so renaming a member breaks existing rows; every name must
        // fit 16 characters.
        builder.Property(l => l.Outcome).HasConversion<string>().HasMaxLength(16);
        builder.Property(l => l.Reason).HasMaxLength(300);
        builder.Property(l => l.ActionsJson).HasColumnName("Actions").HasMaxLength(4000);

        // Serves one rule's log filtered or ordered by time; At alone is indexed below for time
        // queries across all rules.
        builder.HasIndex(l => new { l.RuleId, l.At });
        builder.HasIndex(l => l.At);

        // Запись журнала живёт, пока живо своё правило; удалили правило — лог за ним.
        builder.HasOne<TaskRule>().WithMany()
            .HasForeignKey(l => l.RuleId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}

/// <summary>Для dotnet-ef (миграции плагина).</summary>
public sealed class TasksDbContextDesignTimeFactory : IDesignTimeDbContextFactory<TasksDbContext>
{
    /// <summary>
    /// dotnet-ef calls this outside the host's DI, so the session is built here directly.
    /// </summary>
    public TasksDbContext CreateDbContext(string[] args) =>
        new(new DesignTimeDbSession());
}
