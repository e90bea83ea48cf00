/*
 * Validates a task save request with FluentValidation, using the injected localizer for the
 * title's display name and for the assignee error message.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;

namespace PrileNix.Tasks.Contracts;

public sealed class SaveTaskRequestValidator : AbstractValidator<SaveTaskRequest>
{
    public SaveTaskRequestValidator(IStringLocalizer localizer)
    {
        RuleFor(r => r.Title)
            .NotEmpty()
            .MaximumLength(300)
            .WithName(localizer["Tasks.Title"]);
        RuleFor(r => r.Description).MaximumLength(20000);
        RuleFor(r => r.Category).MaximumLength(100);
        RuleFor(r => r.Color).IsInEnum();
        // Unlike hand-over, leaving both assignee IDs empty passes here; only setting both is
        // rejected.
        RuleFor(r => r)
            .Must(r => !(r.AssigneeUserId.HasValue && r.AssigneeGroupId.HasValue))
            .WithMessage(localizer["Error.task_one_assignee"]);
        // Checks each checklist entry on its own, so one blank item fails the whole request.
        RuleForEach(r => r.Checklist).NotEmpty().MaximumLength(500);
    }
}
