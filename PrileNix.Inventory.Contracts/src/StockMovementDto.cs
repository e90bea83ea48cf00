/*
 * Holds the stock movement update payload and validates create requests: the movement type, the
 * warehouses each type needs, the note and the lines, with messages from the injected localizer.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;

namespace PrileNix.Inventory.Contracts;

public sealed class UpdateStockMovementRequest
{
    public Guid? SourceWarehouseId { get; set; }
    public Guid? TargetWarehouseId { get; set; }
    public string? Note { get; set; }
    public List<StockMovementLineRequest> Lines { get; set; } = [];
}

public sealed class CreateStockMovementRequestValidator : AbstractValidator<CreateStockMovementRequest>
{
    public CreateStockMovementRequestValidator(IStringLocalizer localizer)
    {
        // Any value of Type other than these three fails here.
        RuleFor(x => x.Type)
            .Must(t => t is StockMovementType.Receipt or StockMovementType.Issue or StockMovementType.Transfer)
            .WithMessage(_ => localizer["Validation.InvalidValue"]);
        // NotEmpty on a nullable Guid fails for both null and Guid.Empty. Issue and Transfer need
        // a source warehouse; Receipt and Transfer need a target.
        RuleFor(x => x.SourceWarehouseId)
            .NotEmpty()
            .When(x => x.Type is StockMovementType.Issue or StockMovementType.Transfer)
            .WithMessage(_ => localizer["Validation.Required"]);
        RuleFor(x => x.TargetWarehouseId)
            .NotEmpty()
            .When(x => x.Type is StockMovementType.Receipt or StockMovementType.Transfer)
            .WithMessage(_ => localizer["Validation.Required"]);
        // For a transfer where source and target are the same warehouse id, this rule adds the
        // same-warehouse error.
        RuleFor(x => x.TargetWarehouseId)
            .NotEqual(x => x.SourceWarehouseId)
            .When(x => x.Type == StockMovementType.Transfer)
            .WithMessage(_ => localizer["Error.transfer_same_warehouse"]);
        RuleFor(x => x.Note).MaximumLength(500).WithMessage(_ => localizer["Validation.MaxLength", 500]);
        // An empty list fails here, and RuleForEach then has no lines to check.
        RuleFor(x => x.Lines).NotEmpty().WithMessage(_ => localizer["Validation.AtLeastOneLine"]);
        RuleForEach(x => x.Lines).ChildRules(line =>
        {
            line.RuleFor(l => l.ProductId).NotEmpty().WithMessage(_ => localizer["Validation.Required"]);
            // A quantity of 0 or below fails, while 0.5 passes.
            line.RuleFor(l => l.Quantity).GreaterThan(0m).WithMessage(_ => localizer["Validation.Positive"]);
        });
    }
}
