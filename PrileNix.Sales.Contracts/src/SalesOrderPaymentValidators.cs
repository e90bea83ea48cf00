/*
 * Rules for receiving and refunding an order payment: each needs a strictly positive amount and a
 * note of at most 200 characters, with localized failure messages.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;

namespace PrileNix.Sales.Contracts;

public sealed class ReceiveSalesOrderPaymentRequestValidator
    : AbstractValidator<ReceiveSalesOrderPaymentRequest>
{
    public ReceiveSalesOrderPaymentRequestValidator(IStringLocalizer localizer)
    {
        // Zero and negative amounts both fail; 0.01 passes.
        RuleFor(x => x.Amount).GreaterThan(0m).WithMessage(_ => localizer["Validation.Required"]);
        RuleFor(x => x.Note).MaximumLength(200).WithMessage(_ => localizer["Validation.MaxLength", 200]);
    }
}

public sealed class RefundSalesOrderPaymentRequestValidator
    : AbstractValidator<RefundSalesOrderPaymentRequest>
{
    public RefundSalesOrderPaymentRequestValidator(IStringLocalizer localizer)
    {
        // Refunds are entered as positive amounts too, so a refund of -50 fails this rule.
        RuleFor(x => x.Amount).GreaterThan(0m).WithMessage(_ => localizer["Validation.Required"]);
        RuleFor(x => x.Note).MaximumLength(200).WithMessage(_ => localizer["Validation.MaxLength", 200]);
    }
}
