/*
 * Holds a hand-over target plus an optional comment. Its validator requires exactly one assignee
 * and caps the comment at 2000 characters.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;

namespace PrileNix.Tasks.Contracts;

public sealed class HandOverTaskRequest
{
    public Guid? UserId { get; set; }
    public Guid? GroupId { get; set; }
    public string? Comment { get; set; }
}

public sealed class HandOverTaskRequestValidator : AbstractValidator<HandOverTaskRequest>
{
    public HandOverTaskRequestValidator(IStringLocalizer localizer)
    {
        // Comparing the two HasValue results with != fails both when both IDs are set and when
        // neither is set.
        RuleFor(r => r)
            .Must(r => r.UserId.HasValue != r.GroupId.HasValue)
            .WithMessage(localizer["Error.task_one_assignee"]);
        RuleFor(r => r.Comment).MaximumLength(2000);
    }
}
