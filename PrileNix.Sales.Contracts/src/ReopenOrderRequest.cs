/*
 * Holds the reason given for reopening an order and validates it with FluentValidation. The reason
 * must be non-empty and at most 500 characters, and the error texts come from the localizer.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;

namespace PrileNix.Sales.Contracts;

public sealed class ReopenOrderRequest
{
    public string Reason { get; set; } = "";
}

public sealed class ReopenOrderRequestValidator : AbstractValidator<ReopenOrderRequest>
{
    public ReopenOrderRequestValidator(IStringLocalizer localizer) =>
        RuleFor(x => x.Reason)
            .NotEmpty().WithMessage(_ => localizer["Validation.Required"])
            .MaximumLength(500).WithMessage(_ => localizer["Validation.MaxLength", 500]);
}
