/*
 * Validates a new sales-order request with FluentValidation: header fields are checked first, then
 * each order line through nested child rules. Every failure message is looked up through the
 * injected localizer, and any limits are passed as format arguments.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;

namespace PrileNix.Sales.Contracts;

public sealed class CreateSalesOrderRequestValidator : AbstractValidator<CreateSalesOrderRequest>
{
    public CreateSalesOrderRequestValidator(IStringLocalizer localizer)
    {
        RuleFor(x => x.CustomerId).NotEmpty().WithMessage(_ => localizer[SalesValidationMessageKeys.Required]);
        RuleFor(x => x.WarehouseId).NotEmpty().WithMessage(_ => localizer[SalesValidationMessageKeys.Required]);
        RuleFor(x => x.Note).MaximumLength(500).WithMessage(_ => localizer[SalesValidationMessageKeys.MaxLength, 500]);
        // A delivery date is required only once either delivery hour is set; if both hours are
        // null, the date may also be null.
        RuleFor(x => x.DeliveryDate).NotNull().When(x => x.DeliveryTo is not null || x.DeliveryFrom is not null).WithMessage(_ => localizer["Sales.Order.DeliveryDateRequired"]);
        // The When guard makes sure both bounds exist before DeliveryFrom!.Value is read. The
        // check is strict, so a window from 10:00 to 10:00 fails.
        RuleFor(x => x.DeliveryTo).GreaterThan(x => x.DeliveryFrom!.Value).When(x => x.DeliveryTo is not null && x.DeliveryFrom is not null).WithMessage(_ => localizer["Sales.Order.DeliveryHoursInvalid"]);
        // Accepts -1000 to 100 inclusive, so -50 passes and 100.01 fails; each order line uses the
        // same range.
        RuleFor(x => x.DiscountPercent).InclusiveBetween(-1000m, 100m).WithMessage(_ => localizer[SalesValidationMessageKeys.Range, -1000m, 100m]);
        RuleFor(x => x.CustomerOrderNumber).MaximumLength(64).WithMessage(_ => localizer[SalesValidationMessageKeys.MaxLength, 64]);
        RuleFor(x => x.PaymentTermDays).InclusiveBetween(0, 365).WithMessage(_ => localizer[SalesValidationMessageKeys.Range, 0, 365]);
        // NotEmpty rejects both a null and an empty collection, so an order must carry at least
        // one line.
        RuleFor(x => x.Lines).NotEmpty().WithMessage(_ => localizer[SalesValidationMessageKeys.AtLeastOneLine]);
        // Each line is checked with its own rule set, and failures are reported against indexed
        // paths such as Lines[0].Quantity.
        RuleForEach(x => x.Lines).ChildRules(line =>
        {
            line.RuleFor(l => l.ProductId).NotEmpty().WithMessage(_ => localizer[SalesValidationMessageKeys.Required]);
            // Quantity must be strictly above zero, while the prices below may be zero but not
            // negative.
            line.RuleFor(l => l.Quantity).GreaterThan(0m).WithMessage(_ => localizer[SalesValidationMessageKeys.Positive]);
            line.RuleFor(l => l.NetPrice).GreaterThanOrEqualTo(0m).WithMessage(_ => localizer[SalesValidationMessageKeys.NotNegative]);
            line.RuleFor(l => l.VatRate).InclusiveBetween(0m, 100m).WithMessage(_ => localizer[SalesValidationMessageKeys.Range, 0, 100]);
            line.RuleFor(l => l.ListPrice).GreaterThanOrEqualTo(0m).WithMessage(_ => localizer[SalesValidationMessageKeys.NotNegative]);
            line.RuleFor(l => l.DiscountPercent).InclusiveBetween(-1000m, 100m).WithMessage(_ => localizer[SalesValidationMessageKeys.Range, -1000m, 100m]);
            line.RuleFor(l => l.Name).MaximumLength(200).WithMessage(_ => localizer[SalesValidationMessageKeys.MaxLength, 200]);
            line.RuleFor(l => l.Description).MaximumLength(1000).WithMessage(_ => localizer[SalesValidationMessageKeys.MaxLength, 1000]);
        });
    }
}
