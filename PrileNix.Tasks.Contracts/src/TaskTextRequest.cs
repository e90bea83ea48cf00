/*
 * Carries a text body that must be non-empty and at most 4000 characters.
 */
using FluentValidation;

namespace PrileNix.Tasks.Contracts;

public sealed class TaskTextRequest
{
    /// <summary>
    /// null! only silences nullable warnings; the validator is what rejects a missing Text.
    /// </summary>
    public string Text { get; set; } = null!;
}

public sealed class TaskTextRequestValidator : AbstractValidator<TaskTextRequest>
{
    public TaskTextRequestValidator()
    {
        RuleFor(r => r.Text).NotEmpty().MaximumLength(4000);
    }
}
