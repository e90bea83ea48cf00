/*
 * FluentValidation rules for single and batch payment registration, with messages taken from the
 * injected localizer when a rule fails.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;

namespace PrileNix.Sales.Contracts;

public sealed class RegisterPaymentRequestValidator : AbstractValidator<RegisterPaymentRequest>
{
    public RegisterPaymentRequestValidator(IStringLocalizer localizer)
    {
        // Only zero fails here, so a negative amount such as -50 passes.
        RuleFor(x => x.Amount).NotEqual(0m).WithMessage(_ => localizer["Validation.Required"]);
        RuleFor(x => x.Note).MaximumLength(200).WithMessage(_ => localizer["Validation.MaxLength", 200]);
    }
}

public sealed class RegisterPaymentsRequestValidator : AbstractValidator<RegisterPaymentsRequest>
{
    public RegisterPaymentsRequestValidator(IStringLocalizer localizer)
    {
        // A null or empty id list fails, so a batch names at least one document.
        RuleFor(x => x.DocumentIds).NotEmpty().WithMessage(_ => localizer["Validation.Required"]);
    }
}
