/*
 * Holds the one email rule set for a portal invite. Failure texts are resolved through the
 * localizer by key.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;

namespace PrileNix.Sales.Contracts;

/// <summary>Validates <see cref="InvitePortalRequest"/> — email required, well-formed and at most 200 chars.</summary>
public sealed class InvitePortalRequestValidator : AbstractValidator<InvitePortalRequest>
{
    public InvitePortalRequestValidator(IStringLocalizer localizer)
    {
        // Same checks and 200 limit as the customer invite. Language is left unchecked.
        RuleFor(x => x.Email)
            .NotEmpty().WithMessage(_ => localizer["Validation.Required"])
            .EmailAddress().WithMessage(_ => localizer["Validation.Email"])
            .MaximumLength(200).WithMessage(_ => localizer["Validation.MaxLength", 200]);
    }
}
