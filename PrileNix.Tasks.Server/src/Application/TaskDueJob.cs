using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Contracts.Server;
using PrileNix.Tasks.Contracts;
using PrileNix.Tasks.Server.Domain;
using PrileNix.Tasks.Server.Infrastructure;

namespace PrileNix.Tasks.Server.Application;

/// <summary>
/// Recurring job: due reminders for open tasks with a due date, and pruning of the rule log.
/// </summary>
public sealed class TaskDueJob : IScheduledJob
{
    private readonly IServiceScopeFactory scopes;

    public TaskDueJob(IServiceScopeFactory scopes)
    {
        this.scopes = scopes;
    }

    public async Task<JobResult> ExecuteAsync(JobContext context, CancellationToken cancellationToken)
    {
        await using var scope = scopes.CreateAsyncScope();

        var db = scope.ServiceProvider.GetRequiredService<TasksDbContext>();

        // Today by the business calendar, not by the server's clock.
        var today = scope.ServiceProvider.GetRequiredService<IBusinessCalendar>().Today;
        var notifications = scope.ServiceProvider.GetRequiredService<TaskNotifications>();

        var sent = 0;

        // Reminders and the notice dates they set run in one unit of work.
        await scope.ServiceProvider.GetRequiredService<IUnitOfWork>().ExecuteAsync(async ct =>
        {
            // Limit is tomorrow, so overdue tasks and those due today or tomorrow all qualify. For
            // example, on 10 May anything due up to 11 May matches.
            var limit = today.AddDays(1);

            // A task stamped with today's notice date is skipped, so a second run on the same day
            // sends nothing twice. Solved and closed tasks never get reminders.
            var due = await db.Tasks
                    .Where(t => t.DueDate != null && t.DueDate <= limit &&
                                t.Status != WorkTaskStatus.Done && t.Status != WorkTaskStatus.Cancelled &&
                                (t.DueNoticeOn == null || t.DueNoticeOn < today))
                    .ToListAsync(ct);

            foreach (var task in due)
            {
                await notifications.DueAsync(task, ct);

                // This stamp is what the filter above checks on later runs.
                task.DueNoticeOn = today;
                sent++;
            }
        }, cancellationToken);

        // RuleLog pruning: everything older than 90 days.
        var old = scope.ServiceProvider.GetRequiredService<TimeProvider>().GetUtcNow().AddDays(-90);
        // A single database delete with no entities loaded or tracked, run outside the unit of
        // work above.
        var pruned = await db.RuleLog
            .Where(l => l.At < old)
            .ExecuteDeleteAsync(cancellationToken);

        context.Log($"Reminders: {sent}.");

        return JobResult.Success($"{sent}");
    }
}
