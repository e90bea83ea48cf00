/*
 * Validates a request to save a task rule with FluentValidation: it caps text lengths, bounds the
 * due days, limits how many conditions and actions the rule holds, checks each item on its own,
 * and requires exactly one assignee. Field names and messages come from the injected localizer.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;

namespace PrileNix.Tasks.Contracts;

/// <summary>Checks a request that creates or edits a rule.</summary>
public sealed class SaveTaskRuleRequestValidator : AbstractValidator<SaveTaskRuleRequest>
{
    public SaveTaskRuleRequestValidator(IStringLocalizer localizer)
    {
        RuleFor(r => r.Name).NotEmpty().MaximumLength(200).WithName(localizer["Common.Name"]);

        RuleFor(r => r.Source).NotEmpty().MaximumLength(100);
        RuleFor(r => r.TitleTemplate).NotEmpty().MaximumLength(300).WithName(localizer["Tasks.Rule.TitleTemplate"]);
        RuleFor(r => r.DescriptionTemplate).MaximumLength(4000);
        RuleFor(r => r.FromContains).MaximumLength(500);
        RuleFor(r => r.SubjectContains).MaximumLength(500);
        RuleFor(r => r.BodyContains).MaximumLength(500);
        RuleFor(r => r.Category).MaximumLength(100);

        // Zero is accepted, so a rule may set a task due on the same working day.
        RuleFor(r => r.DueInWorkingDays).InclusiveBetween(0, 365);

        // The message takes the limit as an argument, so the user sees the cap of 20.
        RuleFor(r => r.Conditions.Count).LessThanOrEqualTo(TaskRuleLimits.MaxConditions)
            .WithMessage(localizer["Tasks.Rule.TooManyConditions", TaskRuleLimits.MaxConditions]);
        RuleForEach(r => r.Conditions).ChildRules(c =>
        {
            c.RuleFor(x => x.Field).NotEmpty().MaximumLength(50);
            // Rejects any number cast to the enum that names no operator, such as 7.
            c.RuleFor(x => x.Operator).IsInEnum();
            c.RuleFor(x => x.Words).MaximumLength(500);
            // Only word-matching operators need words; Empty and NotEmpty pass with none.
            c.RuleFor(x => x.Words).NotEmpty().When(
                    x => x.Operator is TaskConditionOperator.Contains or TaskConditionOperator.NotContains)
                .WithMessage(localizer["Tasks.Rule.WordsRequired"]);
        });

        // Unlike the condition cap, this limit of 10 is written here as a number and not read from
        // TaskRuleLimits.
        RuleFor(r => r.Actions.Count).LessThanOrEqualTo(10);
        RuleForEach(r => r.Actions).ChildRules(a =>
        {
            a.RuleFor(x => x.Key).NotEmpty().MaximumLength(100);
            a.RuleFor(x => x.Value).MaximumLength(300);
            a.RuleFor(x => x.Label).MaximumLength(300);
        });

        // Exactly one assignee: a rule naming nobody, or both a person and a group, is refused.
        RuleFor(r => r).Must(r => r.AssigneeUserId is not null ^ r.AssigneeGroupId is not null)
            .WithMessage(localizer["Error.task_one_assignee"]);
    }
}
