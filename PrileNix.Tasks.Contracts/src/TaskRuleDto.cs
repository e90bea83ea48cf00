/*
 * Carries a rule's match filters, the task values it applies, and its usage count. It also holds
 * init-only ordering, a stop flag, conditions and key/value actions.
 */
namespace PrileNix.Tasks.Contracts;

public sealed record TaskRuleDto(
    Guid Id,
    string Name,
    string Source,
    bool IsActive,
    string? FromContains,
    string? SubjectContains,
    string? BodyContains,
    Guid? AccountId,
    bool OnlyCustomers,
    string? TitleTemplate,
    string? DescriptionTemplate,
    Guid? AssigneeUserId,
    Guid? AssigneeGroupId,
    string? AssigneeName,
    int? DueInWorkingDays,
    WorkTaskPriority Priority,
    string? Category,
    bool AppendToThread,
    int CreatedTasks,
    DateTimeOffset CreatedAt)
{
    /// <summary>
    /// Defaults to an empty list, so consumers need no null check when the initializer is omitted.
    /// </summary>
    public IReadOnlyList<TaskRuleCondition> Conditions { get; init; } = [];

    public int Order { get; init; }
    public bool StopProcessing { get; init; }
    public IReadOnlyList<TaskRuleAction> Actions { get; init; } = [];
}

/// <summary>
/// One rule action stored as a key/value pair with an optional display label.
/// </summary>
public sealed record TaskRuleAction(string Key, string Value, string? Label);
