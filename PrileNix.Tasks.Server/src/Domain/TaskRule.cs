/*
 * Holds a task-creation rule whose match conditions and actions are stored as JSON strings and
 * read back through computed properties. It sits alongside fields describing the task the rule
 * creates. A separate log entry type records the outcome each time a rule runs.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using PrileNix.Domain;
using PrileNix.Tasks.Contracts;

namespace PrileNix.Tasks.Server.Domain;

public sealed class TaskRule : Entity
{
    public string Name { get; set; } = "";

    public string Source { get; set; } = "";

    public bool IsActive { get; set; } = true;

    public PrileNix.Tasks.Contracts.WorkTaskPriority Priority { get; set; } = PrileNix.Tasks.Contracts.WorkTaskPriority.Normal;

    public string TitleTemplate { get; set; } = "";

    public string AssigneeName { get; set; } = "";

    public string ConditionsJson { get; set; } = "[]";

    public string ActionsJson { get; set; } = "[]";

    public int Order { get; set; }

    public bool StopProcessing { get; set; }

    /// <summary>
    /// Built fresh on every read. Each non-blank FromContains, SubjectContains or BodyContains
    /// becomes a Contains condition on from, subject or body. These come before the conditions
    /// parsed from ConditionsJson, and a stored JSON null adds none. For example, SubjectContains
    /// "invoice" with ConditionsJson "[]" yields one condition.
    /// </summary>
    public IReadOnlyList<TaskRuleCondition> Conditions
    {
        get
        {
            var all = new List<TaskRuleCondition>();
            Parts("from", FromContains);
            Parts("subject", SubjectContains);
            Parts("body", BodyContains);
            all.AddRange(JsonSerializer.Deserialize<List<TaskRuleCondition>>(ConditionsJson, Json) ?? []);
            return all;

            void Parts(string key, string? words)
            {
                if (!string.IsNullOrWhiteSpace(words))
                    all.Add(new TaskRuleCondition(key, PrileNix.Tasks.Contracts.TaskConditionOperator.Contains, words));
            }
        }
    }

    /// <summary>
    /// Parsed anew on each access, so changes to ActionsJson show up on the next read; a stored
    /// JSON null gives an empty list.
    /// </summary>
    public IReadOnlyList<TaskRuleAction> Actions =>
        JsonSerializer.Deserialize<List<TaskRuleAction>>(ActionsJson, Json) ?? [];

    /// <summary>
    /// Web defaults mean camelCase, case-insensitive property names, and enums are read and written
    /// as their names rather than numbers.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    public string? FromContains { get; set; }
    public string? SubjectContains { get; set; }
    public string? BodyContains { get; set; }
    public Guid? AccountId { get; set; }
    public bool OnlyCustomers { get; set; }

    public string? DescriptionTemplate { get; set; } = "";
    public Guid? AssigneeUserId { get; set; }
    public Guid? AssigneeGroupId { get; set; }
    public int? DueInWorkingDays { get; set; }

    public string? Category { get; set; }

    public bool AppendToThread { get; set; } = true;

    public int CreatedTasks { get; set; }

    public DateTimeOffset CreatedAt { get; set; }
    public string? CreatedBy { get; set; } = "";
}

public sealed class TaskRuleLogEntry : Entity
{
    public Guid RuleId { get; set; }

    public string Subject { get; set; } = "";
    public DateTimeOffset At { get; set; }
    public TaskRuleOutcome Outcome { get; set; }

    public string? Reason { get; set; }

    public Guid? TaskId { get; set; }

    public string? ActionsJson { get; set; }

    public bool Manual { get; set; }
}
