/*
 * Checks a point-of-sale save request. Code, name and warehouse are required, and the address
 * fields only have length caps. Each message is looked up through localizer keys, and the
 * MaxLength messages take the same number as the limit.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;

namespace PrileNix.Sales.Contracts;

/// <summary>Validates <see cref="SavePointOfSaleRequest"/>; the city is only required when the company address is not used.</summary>
public sealed class SavePointOfSaleRequestValidator : AbstractValidator<SavePointOfSaleRequest>
{
    public SavePointOfSaleRequestValidator(IStringLocalizer localizer)
    {
        // Code is capped at 16 characters, far below the 200 allowed for Name.
        RuleFor(x => x.Code)
            .NotEmpty().WithMessage(_ => localizer["Validation.Required"])
            .MaximumLength(16).WithMessage(_ => localizer["Validation.MaxLength", 16]);
        RuleFor(x => x.Name)
            .NotEmpty().WithMessage(_ => localizer["Validation.Required"])
            .MaximumLength(200).WithMessage(_ => localizer["Validation.MaxLength", 200]);
        // NotEmpty also fails on the type's default value, so an unset warehouse id is rejected.
        RuleFor(x => x.WarehouseId)
            .NotEmpty().WithMessage(_ => localizer["Validation.Required"]);
        // Street may be null or empty. Only its length is checked.
        RuleFor(x => x.Street).MaximumLength(200).WithMessage(_ => localizer["Validation.MaxLength", 200]);
        RuleFor(x => x.PostalCode).MaximumLength(16).WithMessage(_ => localizer["Validation.MaxLength", 16]);
        // By default, When applies to every validator before it in this chain. So when
        // UseCompanyAddress is true, neither the 100-character cap nor the required check runs on
        // City.
        RuleFor(x => x.City)
            .MaximumLength(100).WithMessage(_ => localizer["Validation.MaxLength", 100])
            .NotEmpty()
            .When(x => !x.UseCompanyAddress)
            .WithMessage(_ => localizer["Validation.Required"]);
        // Country stays optional even when City is required.
        RuleFor(x => x.Country).MaximumLength(100).WithMessage(_ => localizer["Validation.MaxLength", 100]);
    }
}
