/*
 * Validates a customer save request with FluentValidation and returns localized messages from
 * literal "Validation.*" keys, with limits passed as format arguments. Optional text fields are
 * checked only for length or format. The DocumentsEmail value is split into separate addresses by
 * the DocumentsEmails helper, and each address must pass its IsValid check.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;

namespace PrileNix.Sales.Contracts;

public sealed class SaveCustomerRequestValidator : AbstractValidator<SaveCustomerRequest>
{
    public SaveCustomerRequestValidator(IStringLocalizer localizer)
    {
        RuleFor(x => x.Name).NotEmpty().WithMessage(_ => localizer["Validation.Required"]).MaximumLength(200).WithMessage(_ => localizer["Validation.MaxLength", 200]);
        RuleFor(x => x.TaxId).MaximumLength(32).WithMessage(_ => localizer["Validation.MaxLength", 32]);
        // A blank or whitespace e-mail skips the format check, so the field is effectively
        // optional.
        RuleFor(x => x.Email).EmailAddress(FluentValidation.Validators.EmailValidationMode.AspNetCoreCompatible).When(x => !string.IsNullOrWhiteSpace(x.Email)).WithMessage(_ => localizer["Validation.Email"]);
        // Pole może zawierać wiele adresów e-mail — każdy musi być poprawny.
        RuleFor(x => x.DocumentsEmail).MaximumLength(500).WithMessage(_ => localizer["Validation.MaxLength", 500])
            .Must(value => DocumentsEmails.Split(value).All(DocumentsEmails.IsValid)).When(x => !string.IsNullOrWhiteSpace(x.DocumentsEmail)).WithMessage(_ => localizer["Validation.Email"]);
        RuleFor(x => x.Street).MaximumLength(200).WithMessage(_ => localizer["Validation.MaxLength", 200]);
        RuleFor(x => x.PostalCode).MaximumLength(16).WithMessage(_ => localizer["Validation.MaxLength", 16]);
        RuleFor(x => x.City).MaximumLength(100).WithMessage(_ => localizer["Validation.MaxLength", 100]);
        // Kontrahent ma mieć co najmniej jedną rolę.
        RuleFor(x => x.IsRecipient).Must((request, _) => request.Roles is not CustomerRoles.None).WithMessage(_ => localizer["Validation.CustomerRoleRequired"]);
        RuleFor(x => x.PaymentTermDays).InclusiveBetween(0, 365).WithMessage(_ => localizer["Validation.Range", 0, 365]);
        // Unlike sales orders, a customer discount cannot be negative: only 0 to 100 inclusive is
        // accepted.
        RuleFor(x => x.DiscountPercent).InclusiveBetween(0m, 100m).WithMessage(_ => localizer["Validation.Range", 0, 100]);
        // A null credit limit skips the check, and zero is accepted.
        RuleFor(x => x.CreditLimit).GreaterThanOrEqualTo(0m).When(x => x.CreditLimit is not null).WithMessage(_ => localizer["Validation.NotNegative"]);
        RuleFor(x => x.Type).IsInEnum().WithMessage(_ => localizer["Validation.Required"]);
        RuleFor(x => x.PaymentMethod).NotEmpty().WithMessage(_ => localizer["Validation.Required"]);
    }
}
