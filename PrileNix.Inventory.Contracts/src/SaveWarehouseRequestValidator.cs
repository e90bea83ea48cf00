/*
 * Validates a warehouse save request with FluentValidation, taking each message from the injected
 * localizer. Code and name are required, the address fields carry length limits, and city is
 * required when the company address is not used.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;

namespace PrileNix.Inventory.Contracts;

public sealed class SaveWarehouseRequestValidator : AbstractValidator<SaveWarehouseRequest>
{
    public SaveWarehouseRequestValidator(IStringLocalizer localizer)
    {
        RuleFor(x => x.Code).NotEmpty().WithMessage(_ => localizer["Validation.Required"])
            .MaximumLength(16).WithMessage(_ => localizer["Validation.MaxLength", 16]);
        RuleFor(x => x.Name).NotEmpty().WithMessage(_ => localizer["Validation.Required"])
            .MaximumLength(200).WithMessage(_ => localizer["Validation.MaxLength", 200]);
        RuleFor(x => x.Street).MaximumLength(200).WithMessage(_ => localizer["Validation.MaxLength", 200]);
        RuleFor(x => x.PostalCode).MaximumLength(16).WithMessage(_ => localizer["Validation.MaxLength", 16]);
        // FluentValidation applies When, by default, to every validator before it in the chain, so
        // with UseCompanyAddress true neither City's length limit nor its required check runs.
        RuleFor(x => x.City).MaximumLength(100).WithMessage(_ => localizer["Validation.MaxLength", 100])
            .NotEmpty().When(x => !x.UseCompanyAddress).WithMessage(_ => localizer["Validation.Required"]);
        RuleFor(x => x.Country).MaximumLength(100).WithMessage(_ => localizer["Validation.MaxLength", 100]);
    }
}
