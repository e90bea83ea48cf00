/*
 * Builds the contact request rules once in the constructor, so a single validator instance checks
 * every field on each Validate call. Failure messages are looked up through the injected localizer
 * only when a rule fails, with the character limit passed as the format argument.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Contracts;

/// <summary>
/// Walidacja <see cref="SaveCustomerContactRequest"/>. Imię/nazwisko wymagane. Email jeśli podany
/// musi być poprawny.
/// </summary>
public sealed class SaveCustomerContactRequestValidator : AbstractValidator<SaveCustomerContactRequest>
{
    public SaveCustomerContactRequestValidator(IStringLocalizer localizer)
    {
        // NotEmpty rejects null, empty and whitespace-only names, so a blank name fails even
        // though it is within the 200-character cap.
        RuleFor(x => x.Name)
            .NotEmpty()
                .WithMessage(_ => localizer["Validation.Required"])
            .MaximumLength(200)
                .WithMessage(_ => localizer["Validation.MaxLength", 200]);

        RuleFor(x => x.Position)
            .MaximumLength(100)
                .WithMessage(_ => localizer["Validation.MaxLength", 100]);

        // The When condition skips the format check for blank input, so an empty or
        // whitespace-only email is accepted as no email instead of failing as malformed.
        RuleFor(x => x.Email)
            .EmailAddress()
                .When(x => !string.IsNullOrWhiteSpace(x.Email))
                .WithMessage(_ => localizer["Validation.Email"]);

        RuleFor(x => x.Phone)
            .MaximumLength(50)
                .WithMessage(_ => localizer["Validation.MaxLength", 50]);

        RuleFor(x => x.Note)
            .MaximumLength(500)
                .WithMessage(_ => localizer["Validation.MaxLength", 500]);
    }
}
