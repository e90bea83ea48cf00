/*
 * Builds the FluentValidation rules for a customer-portal invite. Each failure message is looked
 * up through the injected localizer by key when the rule fails.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;

namespace PrileNix.Sales.Contracts;

/// <summary>Validates <see cref="InviteCustomerRequest"/> — email required, well-formed and at most 200 chars, name required and at most 200 chars.</summary>
public sealed class InviteCustomerRequestValidator : AbstractValidator<InviteCustomerRequest>
{
    public InviteCustomerRequestValidator(IStringLocalizer localizer)
    {
        // The 200 appears twice, once as the limit and once as the value in the MaxLength message,
        // so changing the limit means changing both.
        RuleFor(x => x.Email)
            .NotEmpty().WithMessage(_ => localizer["Validation.Required"])
            .EmailAddress().WithMessage(_ => localizer["Validation.Email"])
            .MaximumLength(200).WithMessage(_ => localizer["Validation.MaxLength", 200]);
        // Language has no rule, so null or any other value passes.
        RuleFor(x => x.Name)
            .NotEmpty().WithMessage(_ => localizer["Validation.Required"])
            .MaximumLength(200).WithMessage(_ => localizer["Validation.MaxLength", 200]);
    }
}
