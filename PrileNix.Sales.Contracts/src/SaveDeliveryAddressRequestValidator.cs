/*
 * Builds the delivery address rules in the constructor: name and city must be non-blank, and each
 * text field has a character cap. Failure messages come from the injected localizer, with the cap
 * passed to the message format.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Contracts;

/// <summary>
/// Walidacja <see cref="SaveDeliveryAddressRequest"/>. Nazwa i miasto są wymagane, długości
/// pól są ograniczone.
/// </summary>
public sealed class SaveDeliveryAddressRequestValidator : AbstractValidator<SaveDeliveryAddressRequest>
{
    public SaveDeliveryAddressRequestValidator(IStringLocalizer localizer)
    {
        RuleFor(x => x.Name)
            .NotEmpty()
                .WithMessage(_ => localizer["Validation.Required"])
            .MaximumLength(200)
                .WithMessage(_ => localizer["Validation.MaxLength", 200]);

        // Street, postal code, country and note are optional: MaximumLength lets null through, so
        // only supplied values are length-checked.
        RuleFor(x => x.Street)
            .MaximumLength(200)
                .WithMessage(_ => localizer["Validation.MaxLength", 200]);

        RuleFor(x => x.PostalCode)
            .MaximumLength(16)
                .WithMessage(_ => localizer["Validation.MaxLength", 16]);

        // City gets the same non-blank check as the name, but with a 100-character cap instead of
        // 200.
        RuleFor(x => x.City)
            .NotEmpty()
                .WithMessage(_ => localizer["Validation.Required"])
            .MaximumLength(100)
                .WithMessage(_ => localizer["Validation.MaxLength", 100]);

        RuleFor(x => x.Country)
            .MaximumLength(100)
                .WithMessage(_ => localizer["Validation.MaxLength", 100]);

        RuleFor(x => x.Note)
            .MaximumLength(500)
                .WithMessage(_ => localizer["Validation.MaxLength", 500]);
    }
}
