/*
 * Checks a bulk cost-change request with FluentValidation and takes every error text from the
 * injected localizer.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;

namespace PrileNix.Finance.Contracts;

/// <summary>
/// At least one field must be set; the number of documents is capped at 500.
/// </summary>
public sealed class ChangeCostsRequestValidator : AbstractValidator<ChangeCostsRequest>
{
    public ChangeCostsRequestValidator(IStringLocalizer localizer)
    {
        // An empty selection fails with the selection hint, and more than 500 ids fails with the
        // generic invalid-value text; for example, 500 ids pass and 501 fail.
        RuleFor(x => x.DocumentIds)
            .NotEmpty().WithMessage((ChangeCostsRequest _) => localizer["Finance.CostsChange.SelectHint"])
            .Must(ids => ids.Count <= 500).WithMessage((ChangeCostsRequest _) => localizer["Validation.InvalidValue"]);

        // The rule runs on the whole request, so a false AnyField is reported under the name
        // Fields.
        RuleFor(x => x).Must(x => x.AnyField).WithName("Fields")
            .WithMessage((ChangeCostsRequest _) => localizer["Finance.CostsChange.NoField"]);

        // VatPeriod and ReceivedDate are required only when their matching Change flag is true;
        // otherwise null passes.
        RuleFor(x => x.VatPeriod)
            .NotNull()
            .When(x => x.ChangeVatPeriod)
            .WithMessage((ChangeCostsRequest _) => localizer["Validation.Required"]);

        RuleFor(x => x.ReceivedDate)
            .NotNull()
            .When(x => x.ChangeReceivedDate)
            .WithMessage((ChangeCostsRequest _) => localizer["Validation.Required"]);

        // The same limit, 64, is passed to the message as its format argument.
        RuleFor(x => x.PaymentMethod)
            .MaximumLength(64)
            .WithMessage((ChangeCostsRequest _) => localizer["Validation.MaxLength", 64]);
    }
}
