using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Tasks.Contracts;
using PrileNix.Tasks.Server.Domain;
using PrileNix.Tasks.Server.Infrastructure;

namespace PrileNix.Tasks.Server.Application;

/// <summary>Automatic task creation rules (superadmin). Conditions, the source's actions and the assignee are validated from what the plugins actually contribute — not a hard-coded list of rules.</summary>
public sealed class TaskRuleService(
    TasksDbContext db, IUnitOfWork unitOfWork, IUserDirectory directory, IEnumerable<AutomationSource> sources, ICurrentUser user,
    TimeProvider clock, IServiceProvider services, TaskRuleEngine engine)
{
    /// <summary>What the rule form offers: one entry per source, the condition fields it uses, the actions that can run on it and whether past events can be back-filled. Back-filling is offered only when the module that provides the history is available.</summary>
    public IReadOnlyList<TaskRuleSourceDto> Sources()
    {
        var actions = TaskRuleEngine.AvailableActions(services).SelectMany(p => p.Definitions).ToList();
        var availability = services.GetService<IPluginAvailability>();
        // If no IPluginAvailability is registered, every history counts as available.
        var histories = services.GetServices<IAutomationHistory>().Where(h => availability?.IsAvailable(h) ?? true).ToList();
        // When two sources share a key, only the first one is listed.
        return sources.DistinctBy(s => s.Key).OrderBy(s => s.Key).Select(s => new TaskRuleSourceDto(s.Key, s.TitleKey, s.FieldKeys)
            {
                Actions = actions.Where(a => a.Sources.Contains(s.Key)).DistinctBy(a => a.Key).Select(a => new TaskRuleActionDefinitionDto(a.Key, a.TitleKey, a.HasValue)).ToList(),
                CanRunOnPast = histories.Any(h => h.Supports(s.Key))
            })
            .ToList();
    }

    /// <summary>The name of a rule, for the run-in-background dialog's title.</summary>
    public async Task<string> NameAsync(Guid id, CancellationToken cancellationToken)
        => await db.Rules.AsNoTracking().Where(r => r.Id == id).Select(r => r.Name).SingleOrDefaultAsync(cancellationToken)
           ?? throw new NotFoundException(nameof(TaskRule), id);

    /// <summary>The values an action may be given, as the plugin that declares the action offers them.</summary>
    public async Task<IReadOnlyList<TaskRuleActionOptionDto>> ActionOptionsAsync(string key, CancellationToken cancellationToken)
    {
        // If several plugins declare the same key, the first one answers.
        var action = TaskRuleEngine.AvailableActions(services).FirstOrDefault(p => p.Definitions.Any(d => d.Key == key))
                     ?? throw new DomainException("automation_action_unknown", key);
        var options = await action.OptionsAsync(key, cancellationToken);
        return options.Select(o => new TaskRuleActionOptionDto(o.Value, o.Label)).ToList();
    }

    /// <summary>What running a rule over the past would do, without doing it. Counted over the last <paramref name="days"/> days (1 to 365): how many events would create a task (with the subjects of the first 15) and how many already have one. No tasks are created and nothing is notified.</summary>
    public async Task<TaskRuleRunPreviewDto> PreviewAsync(Guid id, int days, CancellationToken cancellationToken)
    {
        var rule = await db.Rules.AsNoTracking().SingleOrDefaultAsync(r => r.Id == id, cancellationToken)
                   ?? throw new NotFoundException(nameof(TaskRule), id);
        var matching = 0;
        var withTask = 0;
        var subjects = new List<string>();
        // Out-of-range days are clamped, so 0 becomes 1 and 1000 becomes 365. Events that already
        // have a task are counted apart and never added to matching.
        await foreach (var (movement, hasTask) in engine.PastAsync(rule, clock.GetUtcNow().AddDays(-Math.Clamp(days, 1, 365)), cancellationToken))
        {
            if (hasTask) withTask++;
            else
            {
                matching++;
                // Only the first 15 subjects are kept, in the order the engine yields them;
                // matching still counts every event.
                if (subjects.Count < 15) subjects.Add(TaskRuleEngine.Subject(movement));
            }
        }
        return new TaskRuleRunPreviewDto(matching, withTask, subjects);
    }

    public async Task<IReadOnlyList<TaskRuleDto>> ListAsync(CancellationToken cancellationToken)
        => (await db.Rules.AsNoTracking().OrderBy(r => r.Order).ThenBy(r => r.Name).ToListAsync(cancellationToken)).Select(Map).ToList();

    public Task<Guid> SaveAsync(Guid? id, SaveTaskRuleRequest request, CancellationToken cancellationToken)
        => unitOfWork.ExecuteAsync(async ct =>
        {
            var source = sources.FirstOrDefault(s => s.Key == request.Source)
                         ?? throw new DomainException("task_rule_source_unknown", request.Source ?? "");
            // The simple fields are folded into conditions (the rule no longer offers them on their own).
            var conditions = new List<TaskRuleCondition>();
            void Legacy(string field, TaskConditionOperator op, string? words)
            {
                // A condition survives only if its field belongs to this source; IsEmpty and
                // IsNotEmpty keep no words, while every other operator is dropped when its words
                // are blank.
                if (source.FieldKeys.Contains(field) && ((op is TaskConditionOperator.Empty or TaskConditionOperator.NotEmpty) || Clean(words) is not null))
                    conditions.Add(new TaskRuleCondition(field, op, op is TaskConditionOperator.Empty or TaskConditionOperator.NotEmpty ? null : Clean(words)));
            }
            // The three simple fields become Contains conditions ahead of the request's own
            // conditions, so a rule saved from either form is evaluated the same way.
            Legacy("from", TaskConditionOperator.Contains, request.FromContains);
            Legacy("subject", TaskConditionOperator.Contains, request.SubjectContains);
            Legacy("body", TaskConditionOperator.Contains, request.BodyContains);
            foreach (var c in request.Conditions) Legacy(c.Field, c.Operator, c.Words);
            // CreatedAt and CreatedBy are set only when the rule is new; editing a rule keeps its
            // original values.
            var rule = id is { } existing
                ? await db.Rules.SingleOrDefaultAsync(r => r.Id == existing, ct) ?? throw new NotFoundException(nameof(TaskRule), existing)
                : db.Rules.Add(new TaskRule { CreatedAt = clock.GetUtcNow(), CreatedBy = user.UserName }).Entity;
            rule.Name = request.Name.Trim();
            rule.Source = request.Source;
            rule.IsActive = request.IsActive;
            // The simple columns are cleared because their content now lives in ConditionsJson;
            // leaving them set would store the same filter twice.
            rule.FromContains = rule.SubjectContains = rule.BodyContains = null;
            rule.ConditionsJson = JsonSerializer.Serialize(conditions, TaskRule.Json);
            rule.Order = request.Order;
            rule.StopProcessing = request.StopProcessing;
            var fields = source.FieldKeys;
            // The actions the source's plugin declares; each chosen one is stored with its value and the label the
            // rule picked (the value itself when there is no label).
            var actionDefinitions = TaskRuleEngine.AvailableActions(services).SelectMany(p => p.Definitions).Where(d => d.Sources.Contains(source.Key)).ToList();
            var actions = new List<TaskRuleAction>();
            // When a key appears more than once, only its first entry is kept.
            foreach (var action in request.Actions.DistinctBy(a => a.Key))
            {
                var definition = actionDefinitions.FirstOrDefault(d => d.Key == action.Key);
                // An action that no available plugin declares for this source is dropped without
                // an error.
                if (definition is null) continue;                                  // not on this source — leave it out
                // A value-taking action with a blank value fails the whole save rather than being
                // stored without a value.
                if (definition.HasValue && Clean(action.Value) is null) throw new DomainException("task_rule_action_value");
                actions.Add(definition.HasValue ? new TaskRuleAction(action.Key, Clean(action.Value), Clean(action.Label) ?? Clean(action.Value)) : new TaskRuleAction(action.Key, null, null));
            }
            rule.ActionsJson = JsonSerializer.Serialize(actions, TaskRule.Json);
            // The account filter is kept only for sources that have an "account" field; on any
            // other source it is stored as null.
            rule.AccountId = fields.Contains("account") ? request.AccountId : null;
            rule.OnlyCustomers = request.OnlyCustomers;
            rule.TitleTemplate = request.TitleTemplate.Trim();
            rule.DescriptionTemplate = Clean(request.DescriptionTemplate);
            rule.DueInWorkingDays = request.DueInWorkingDays;
            rule.Priority = request.Priority;
            rule.Category = Clean(request.Category);
            rule.AppendToThread = request.AppendToThread;
            // A user takes precedence over a group, and the other id is cleared so a rule never
            // has both. The display name is stored as it is at save time.
            if (request.AssigneeUserId is { } userId)
            {
                var person = (await directory.GetUsersAsync(ct)).FirstOrDefault(u => u.Id == userId) ?? throw new DomainException("task_assignee_unknown");
                rule.AssigneeUserId = person.Id;
                rule.AssigneeGroupId = null;
                rule.AssigneeName = person.DisplayName;
            }
            else
            {
                // Without a user, the group must exist in the directory, or the save fails with
                // task_assignee_unknown.
                var team = (await directory.GetGroupsAsync(ct)).FirstOrDefault(g => g.Id == request.AssigneeGroupId) ?? throw new DomainException("task_assignee_unknown");
                rule.AssigneeUserId = null;
                rule.AssigneeGroupId = team.Id;
                rule.AssigneeName = team.Name;
            }
            return rule.Id;
        }, cancellationToken);

    /// <summary>
    /// A rule that does not exist deletes zero rows and raises no error.
    /// </summary>
    public Task DeleteAsync(Guid id, CancellationToken cancellationToken)
        => unitOfWork.ExecuteAsync(ct => db.Rules.Where(r => r.Id == id).ExecuteDeleteAsync(ct), cancellationToken);

    private static string? Clean(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>The rule's 100 most recent log entries, each with its task's current title — a task deleted since has none.</summary>
    public async Task<IReadOnlyList<TaskRuleLogDto>> LogAsync(Guid id, CancellationToken cancellationToken)
    {
        var entries = await db.RuleLog.AsNoTracking().Where(l => l.RuleId == id).OrderByDescending(l => l.At).Take(100).ToListAsync(cancellationToken);
        var taskIds = entries.Where(e => e.TaskId is not null).Select(e => e.TaskId!.Value).Distinct().ToList();
        var titles = await db.Tasks.AsNoTracking().Where(t => taskIds.Contains(t.Id)).ToDictionaryAsync(t => t.Id, t => t.Title, cancellationToken);
        return entries.Select(e => new TaskRuleLogDto(e.At, e.Subject, e.Outcome, e.Reason, e.TaskId, e.TaskId is { } taskId ? titles.GetValueOrDefault(taskId) : null)
            {
                // Both a missing column and stored JSON null come back as an empty list.
                Actions = e.ActionsJson is null ? [] : JsonSerializer.Deserialize<List<TaskRuleActionResultDto>>(e.ActionsJson, TaskRule.Json) ?? [],
                Manual = e.Manual
            })
            .ToList();
    }

    /// <summary>
    /// The three simple fields are always null here, because their content is returned in
    /// Conditions.
    /// </summary>
    private static TaskRuleDto Map(TaskRule r) => new(r.Id, r.Name, r.Source, r.IsActive, null, null, null, r.AccountId, r.OnlyCustomers, r.TitleTemplate, r.DescriptionTemplate, r.AssigneeUserId, r.AssigneeGroupId, r.AssigneeName, r.DueInWorkingDays, r.Priority, r.Category, r.AppendToThread, r.CreatedTasks, r.CreatedAt) { Conditions = r.Conditions, Actions = r.Actions, Order = r.Order, StopProcessing = r.StopProcessing };
}
