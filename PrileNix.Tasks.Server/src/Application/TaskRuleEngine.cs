/*
 * Turns automation events into tasks by running them through the stored rules. HandleAsync takes
 * one live event, loads the active rules for its source in order, and applies each matching rule
 * in its own unitOfWork.ExecuteAsync call. RunAsync replays past events from an IAutomationHistory
 * and skips events whose first link already has a task. Both paths end in ApplyAsync. ApplyAsync
 * either appends a comment to an open task on the same thread or creates a new task, then logs the
 * outcome, runs the rule's actions and sends a notification.
 */
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Tasks.Contracts;
using PrileNix.Tasks.Server.Domain;
using PrileNix.Tasks.Server.Infrastructure;

namespace PrileNix.Tasks.Server.Application;

/// <summary>
/// Правила, автоматизация:
/// <list type="bullet">
/// <item>B — событие <see cref="AutomationEvent"/> пришло «по эстафете» через
/// <see cref="IAutomationHandler"/>;</item>
/// <item>A — разовый прогон <see cref="RunAsync"/> по приёмнику истории
/// <see cref="IAutomationHistory"/> за последние N дней (создать задачи по УЖЕ существующим).</item>
/// </list>
/// Один путь разбора: событие → правила по порядку. Правило, «поднявшее тревогу»
/// (<see cref="TaskRule.StopProcessing"/>), обрывает цепочку; обрыв записывается в журнал.
/// </summary>
public sealed partial class TaskRuleEngine(
    TasksDbContext db,
    IUnitOfWork unitOfWork,
    IBusinessCalendar calendar,
    TaskNotifications notifications,
    TimeProvider clock,
    IServiceProvider services) : IAutomationHandler
{
    /// <summary>Приёмники действий автоматизации только ВКЛЮЧЁННЫХ плагинов (CRM.19);
    /// для отключённого плагина действия приёмника недоступны.</summary>
    public static List<IAutomationActions> AvailableActions(IServiceProvider services)
    {
        // If no IPluginAvailability is registered, every IAutomationActions provider counts as
        // available.
        var availability = services.GetService<IPluginAvailability>();
        return services.GetServices<IAutomationActions>().Where(a => availability?.IsAvailable(a) ?? true).ToList();
    }

    /// <summary>B: прошедшее событие.</summary>
    public async Task HandleAsync(AutomationEvent automationEvent, CancellationToken cancellationToken)
    {
        // Rules created after the event's timestamp are excluded, so a new rule never fires on an
        // older event. CreatedAt breaks ties between rules with equal Order.
        var rules = await db.Rules.AsNoTracking()
            .Where(r => r.IsActive && r.Source == automationEvent.Source
                && r.CreatedAt <= automationEvent.At)
            .OrderBy(r => r.Order).ThenBy(r => r.CreatedAt).ToListAsync(cancellationToken);
        string? stoppedBy = null;
        // Matches is a plain C# method, so matching runs in memory on the list that was already
        // loaded, not in the query.
        foreach (var rule in rules.Where(r => Matches(r, automationEvent)))
        {
            // Once a rule has stopped the chain, each later matching rule is only logged as
            // Skipped, with the stopping rule's name as the reason. Rules that do not match leave
            // no log entry.
            if (stoppedBy is not null)
            {
                await unitOfWork.ExecuteAsync(async ct =>
                {
                    Log(rule, automationEvent, TaskRuleOutcome.Skipped, stoppedBy, null);
                    await db.SaveChangesAsync(ct);
                }, cancellationToken);
                continue;
            }
            await unitOfWork.ExecuteAsync(ct => ApplyAsync(rule, automationEvent, ct), cancellationToken);
            // The flag is checked after ApplyAsync, so the stopping rule itself still takes
            // effect.
            if (rule.StopProcessing) stoppedBy = rule.Name;
        }
    }

    /// <summary>
    /// Returns the tracked log entity so callers can set Manual and ActionsJson before changes are
    /// saved. Subject is clipped to 300 characters, or becomes "?" when empty, and Reason is cut to
    /// 300.
    /// </summary>
    private TaskRuleLogEntry Log(TaskRule rule, AutomationEvent e, TaskRuleOutcome outcome, string? reason, Guid? taskId) =>
        db.RuleLog.Add(new TaskRuleLogEntry
        {
            RuleId = rule.Id, At = clock.GetUtcNow(), Subject = Clip(Subject(e), 300),
            Outcome = outcome, Reason = reason is { Length: > 300 } r ? r[..300] : reason, TaskId = taskId
        }).Entity;

    /// <summary>Тема событий приёмника (по произвольным полям: <c>fields</c>;
    /// иначе — первая ссылка, иначе источник).</summary>
    public static string Subject(AutomationEvent e) =>
        e.Fields.GetValueOrDefault("subject") is { Length: > 0 } topic ? topic
        : e.Links.FirstOrDefault()?.Label ?? e.Source;

    /// <summary>Наручные воздействия правила по событию: выполнить; записать результаты
    /// в запись журнала.</summary>
    private async Task ActAsync(TaskRule rule, AutomationEvent e, TaskRuleLogEntry entry, CancellationToken ct)
    {
        // With no actions, ActionsJson is left untouched.
        if (rule.Actions.Count == 0) return;
        var providers = AvailableActions(services);
        var results = new List<TaskRuleActionResultDto>();
        foreach (var action in rule.Actions)
        {
            // The first available provider that defines this key for the event's source wins. If
            // none does, the action is dropped without any result entry.
            var provider = providers.FirstOrDefault(p => p.Definitions
                .Any(d => d.Key == action.Key && d.Sources.Contains(e.Source)));
            if (provider is null) continue;
            try
            {
                await provider.RunAsync(action.Key, action.Value, e, rule.AssigneeUserId, ct);
                results.Add(new TaskRuleActionResultDto(action.Key, action.Label, null, []));
            }
            catch (DomainException ex)
            {
                results.Add(new TaskRuleActionResultDto(
                    action.Key, action.Label, ex.Code, OperationResult.Texts(ex.Arguments)));
            }
        }
        entry.ActionsJson = results.Count == 0
            ? null : JsonSerializer.Serialize(results, TaskRule.Json);
    }

    /// <summary>История приёмника за период: события, подходящие правилу, и признак того,
    /// что по первой ссылке события уже есть задача.</summary>
    public async IAsyncEnumerable<(AutomationEvent, bool)> PastAsync(
        TaskRule rule, DateTimeOffset since, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Uses the first available history source that supports the rule's source; otherwise
        // throws task_rule_run_unsupported.
        var availability = services.GetService<IPluginAvailability>();
        var history = services.GetServices<IAutomationHistory>()
            .FirstOrDefault(h => (availability?.IsAvailable(h) ?? true) && h.Supports(rule.Source))
            ?? throw new DomainException("task_rule_run_unsupported");
        // Caches every linked TargetId per link kind. For example, ten events with "customer"
        // links cost one query for that kind.
        var linked = new Dictionary<string, HashSet<Guid>>();
        await foreach (var e in history.EventsAsync(rule.Source, since, cancellationToken))
        {
            if (!Matches(rule, e)) continue;
            // Only the first link decides whether a task already exists; any other links are
            // ignored here.
            var link = e.Links.FirstOrDefault();
            var exists = false;
            if (link is not null)
            {
                if (!linked.TryGetValue(link.Kind, out var targets))
                {
                    var kind = link.Kind;
                    linked[kind] = targets = (await db.Links.AsNoTracking()
                        .Where(l => l.Kind == kind).Select(l => l.TargetId)
                        .ToListAsync(cancellationToken)).ToHashSet();
                }
                exists = targets.Contains(link.TargetId);
            }
            yield return (e, exists);
        }
    }

    /// <summary>A: разовый прогон — задачи по событиям истории за последние
    /// <paramref name="days"/> дней. Возвращает (создано задач, пропущено).</summary>
    public async Task<(int created, int skipped)> RunAsync(Guid ruleId, int days, IOperationProgress progress, CancellationToken cancellationToken)
    {
        // The rule is loaded regardless of IsActive, and StopProcessing plays no part in a manual
        // run.
        var rule = await db.Rules.AsNoTracking().SingleOrDefaultAsync(r => r.Id == ruleId, cancellationToken)
            ?? throw new NotFoundException(nameof(TaskRule), ruleId);
        progress.Step("Tasks.Rule.RunSearching", days);
        var events = new List<AutomationEvent>();
        // All candidates are collected before any task is created. Tasks made during this run
        // therefore do not change the exists flag of later candidates.
        await foreach (var (candidate, exists) in PastAsync(
            rule, clock.GetUtcNow().AddDays(-days), cancellationToken))
            if (!exists) events.Add(candidate);

        progress.Step("Tasks.Rule.RunMaking", events.Count);
        var created = 0;
        var skipped = 0;
        for (var index = 0; index < events.Count; index++)
        {
            var candidate = events[index];
            progress.Count(index, events.Count);
            var outcome = await unitOfWork.ExecuteAsync(
                ct => ApplyAsync(rule, candidate, ct, manual: true), cancellationToken);
            // Appended counts as skipped, as does any outcome other than Created.
            if (outcome == TaskRuleOutcome.Created) created++; else skipped++;
        }
        progress.Count(events.Count, events.Count);
        return (created, skipped);
    }

    /// <summary>Отбор события: счёт, только клиенты и условия.</summary>
    public static bool Matches(TaskRule rule, AutomationEvent e)
    {
        // A missing accountId field compares as an empty string, so a rule bound to an account
        // rejects events without one.
        if (rule.AccountId is { } accountId
            && !string.Equals(e.Fields.GetValueOrDefault("accountId") ?? "", accountId.ToString(),
                StringComparison.OrdinalIgnoreCase)) return false;
        // Requires at least one link of kind "customer".
        if (rule.OnlyCustomers && e.Links.All(l => l.Kind != "customer")) return false;
        // A missing field is treated as empty text, and a rule with no conditions matches every
        // event.
        return rule.Conditions.All(c => Holds(e.Fields.GetValueOrDefault(c.Field) ?? "", c));
    }

    /// <summary>
    /// For Contains, an empty word list is true; for NotContains, an empty list is also true.
    /// Example: words "urgent, , asap" split to [urgent, asap], and the text "ASAP please"
    /// satisfies Contains. Unknown operators never hold.
    /// </summary>
    public static bool Holds(string text, TaskRuleCondition condition) => condition.Operator switch
    {
        TaskConditionOperator.Contains => Words(condition.Words).Length == 0
                                          || Words(condition.Words).Any(w => text.Contains(w, StringComparison.CurrentCultureIgnoreCase)),
        TaskConditionOperator.NotContains => !Words(condition.Words).Any(w => text.Contains(w, StringComparison.CurrentCultureIgnoreCase)),
        TaskConditionOperator.Empty => string.IsNullOrWhiteSpace(text),
        TaskConditionOperator.NotEmpty => !string.IsNullOrWhiteSpace(text),
        _ => false,
    };

    /// <summary>
    /// Entries are trimmed and empty entries dropped; null yields an empty array.
    /// </summary>
    private static string[] Words(string? words)
        => (words ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

    /// <summary>Одно событие: ответ в нитку или новая задача (дубли задач по нитке запрещены).</summary>
    private async Task<TaskRuleOutcome> ApplyAsync(TaskRule rule, AutomationEvent e, CancellationToken ct, bool manual = false)
    {
        var now = clock.GetUtcNow();
        // An existing task is reused only when the rule appends to threads and the event has a
        // ThreadKey. The task must come from the same rule and thread and be neither Done nor
        // Cancelled.
        WorkTask? open = (rule.AppendToThread && e.ThreadKey is { } thread)
            ? await db.Tasks.Include(t => t.Links)
                .FirstOrDefaultAsync(t => t.RuleId == rule.Id && t.ThreadKey == thread
                                          && t.Status != WorkTaskStatus.Done
                                          && t.Status != WorkTaskStatus.Cancelled, ct)
            : null;
        if (open is not null)
        {
            foreach (var link in e.Links)
                if (open.AddLink(link.Kind, link.TargetId, link.Label)) db.Add(open.Links[^1]);
            db.Entries.Add(open.Log(TaskEntryKind.Commented, null, rule.Name, now,
                Fill("{subject}", e), e.Fields.GetValueOrDefault("fromName"), null));
            var entry = Log(rule, e, TaskRuleOutcome.Appended, null, open.Id);
            entry.Manual = manual;
            await ActAsync(rule, e, entry, ct);
            await notifications.CommentedAsync(open, rule.Name, null,
                Fill(e.Fields.ContainsKey("fromName") ? "{fromName}: {subject}" : "{subject}", e), ct);
            return TaskRuleOutcome.Appended;
        }
        // The title is filled from the template, then clipped to 300 characters; an empty result
        // becomes "?".
        var task = new WorkTask(Clip(Fill(rule.TitleTemplate, e), 300), null, rule.Name, now)
        {
            Description = rule.DescriptionTemplate is { Length: > 0 } description ? Fill(description, e) : null,
            Category = rule.Category,
            Priority = rule.Priority,
            DueDate = rule.DueInWorkingDays is { } days ? AddWorkingDays(calendar.Today, days) : null,
            ThreadKey = e.ThreadKey,
            RuleId = rule.Id,
        };
        task.Assign(rule.AssigneeUserId, rule.AssigneeGroupId, rule.AssigneeName, null, rule.Name);
        foreach (var link in e.Links) task.AddLink(link.Kind, link.TargetId, link.Label);
        task.Log(TaskEntryKind.Created, null, rule.Name, now, Fill("{subject}", e), null, task.AssigneeName);
        db.Tasks.Add(task);
        var created = Log(rule, e, TaskRuleOutcome.Created, null, task.Id);
        created.Manual = manual;
        await ActAsync(rule, e, created, ct);
        // Increments the counter directly in the database with ExecuteUpdateAsync. The rule loaded
        // with AsNoTracking is not updated in memory.
        await db.Rules.Where(r => r.Id == rule.Id)
            .ExecuteUpdateAsync(s => s.SetProperty(r => r.CreatedTasks, r => r.CreatedTasks + 1), ct);
        await notifications.AssignedAsync(task, rule.Name, null, ct);
        return TaskRuleOutcome.Created;
    }

    /// <summary>
    /// Each {name} made of letters, digits, underscores or dots becomes the field value, or empty
    /// when missing, and the result is trimmed. Example: "Re: {subject} {ticket}" with subject
    /// "Invoice" and no ticket gives "Re: Invoice".
    /// </summary>
    public static string Fill(string template, AutomationEvent e) =>
        Placeholder().Replace(template, m => e.Fields.GetValueOrDefault(m.Groups[1].Value) ?? "").Trim();

    private DateOnly AddWorkingDays(DateOnly from, int days)
    {
        var date = from;
        // Zero or negative days return the start date. Example: from a Friday with 1 day, where
        // the calendar marks Saturday and Sunday as non-working, the result is Monday.
        for (var added = 0; added < days;)
        {
            date = date.AddDays(1);
            if (calendar.IsWorkingDay(date)) added++;
        }
        return date;
    }

    /// <summary>
    /// Null or empty text becomes "?", so the stored title and subject are never blank.
    /// </summary>
    private static string Clip(string text, int length) =>
        string.IsNullOrEmpty(text) ? "?" : text.Length <= length ? text : text[..length];

    [GeneratedRegex(@"\{([A-Za-z0-9_.]+)\}")]
    private static partial Regex Placeholder();
}
