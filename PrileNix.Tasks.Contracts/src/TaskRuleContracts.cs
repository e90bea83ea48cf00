/*
 * Defines the data shapes exchanged for task rules: action definitions, options and per-action
 * results, a run request with its validator, a run preview, conditions, log entries and the save
 * request. TaskRuleRunRequestValidator checks Days using a localized field name.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;

namespace PrileNix.Tasks.Contracts;

public sealed record TaskRuleActionDefinitionDto(string Key, string TitleKey, bool HasValue);

public sealed record TaskRuleActionOptionDto(string Value, string Label);

public sealed record TaskRuleActionResultDto(string Key, string Label, string? ErrorCode,
    IReadOnlyList<string>? ErrorArgs);

public sealed class TaskRuleRunRequest
{
    /// <summary>
    /// The default of 30 lies inside the 1–365 range that the validator enforces.
    /// </summary>
    public int Days { get; set; } = 30;
}

public sealed class TaskRuleRunRequestValidator : AbstractValidator<TaskRuleRunRequest>
{
    public TaskRuleRunRequestValidator(IStringLocalizer localizer)
    {
        // InclusiveBetween accepts both ends, so 1 and 365 pass while 0 or 366 fail. WithName puts
        // the localized label into the error message.
        RuleFor(r => r.Days)
            .InclusiveBetween(1, 365).WithName(localizer["Tasks.Rule.RunDays"]);
    }
}

public sealed record TaskRuleRunPreviewDto(
    int Matching,
    int WithTask,
    IReadOnlyList<string> Subjects);

public sealed record TaskRuleCondition(string Field, TaskConditionOperator Operator, string Words);

public sealed record TaskRuleLogDto(
    DateTimeOffset At,
    string Subject,
    TaskRuleOutcome Outcome,
    string? Reason,
    Guid? TaskId,
    string? TaskTitle)
{
    /// <summary>
    /// Starts as an empty array, so a log entry built without actions has no null list.
    /// </summary>
    public IReadOnlyList<TaskRuleActionResultDto> Actions { get; init; } = Array.Empty<TaskRuleActionResultDto>();

    public bool Manual { get; init; }
}

public sealed class SaveTaskRuleRequest
{
    public string? Name { get; set; }

    public string? Source { get; set; }

    public bool IsActive { get; set; } = true;

    public string? FromContains { get; set; }

    public string? SubjectContains { get; set; }

    public string? BodyContains { get; set; }

    public Guid? AccountId { get; set; }

    public bool OnlyCustomers { get; set; }

    /// <summary>
    /// Starts as an empty list, so a request without conditions has none.
    /// </summary>
    public List<TaskRuleCondition> Conditions { get; set; } = new();

    public string? TitleTemplate { get; set; }

    public string? DescriptionTemplate { get; set; }

    public WorkTaskPriority Priority { get; set; } = WorkTaskPriority.Normal;

    public Guid? AssigneeUserId { get; set; }

    public Guid? AssigneeGroupId { get; set; }

    public int? DueInWorkingDays { get; set; }

    public bool AppendToThread { get; set; } = true;

    /// <summary>
    /// Starts empty, like Conditions.
    /// </summary>
    public List<TaskRuleAction> Actions { get; set; } = new();

    public string? Category { get; set; }

    public int Order { get; set; }

    public bool StopProcessing { get; set; }
}
