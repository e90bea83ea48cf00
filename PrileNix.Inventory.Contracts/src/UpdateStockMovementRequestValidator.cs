/*
 * Checks stock movement update requests, drawing each error message from the injected localizer by
 * key.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;

namespace PrileNix.Inventory.Contracts;

public sealed class UpdateStockMovementRequestValidator : AbstractValidator<UpdateStockMovementRequest>
{
    public UpdateStockMovementRequestValidator(IStringLocalizer localizer)
    {
        // Null or empty line lists fail.
        RuleFor(x => x.Lines)
            .NotEmpty().WithMessage(_ => (string)localizer["Validation.Required"]);

        RuleForEach(x => x.Lines).ChildRules(line =>
        {
            line.RuleFor(l => l.ProductId).NotEmpty().WithMessage(_ => (string)localizer["Validation.Required"]);
            line.RuleFor(l => l.Quantity).GreaterThan(0m).WithMessage(_ => (string)localizer["Validation.Positive"]);
            // Null prices are skipped, and a supplied price may be zero but not negative.
            line.RuleFor(l => l.UnitPrice).GreaterThanOrEqualTo(0m)
                .When(l => l.UnitPrice.HasValue)
                .WithMessage(_ => (string)localizer["Validation.InvalidValue"]);
        });

        // The limit 500 is also passed to the localizer as a format argument.
        RuleFor(x => x.Note).MaximumLength(500).WithMessage(_ => (string)localizer["Validation.MaxLength", 500]);
    }
}
