/*
 * Defines the outcome of a first-time setup and the FluentValidation rules a FirstSetupRequest
 * must pass. The validator requires a name and tax id, caps address lengths, and checks each bank
 * account. Point-of-sale and warehouse fields are checked only when a point of sale is requested.
 * Messages come from the injected localizer, with any length limit passed as its argument.
 */
using System;
using FluentValidation;
using Microsoft.Extensions.Localization;

namespace PrileNix.Sales.Contracts;

public sealed record FirstSetupResultDto(int BankAccountsAdded, Guid? PointOfSaleId, Guid? WarehouseId);

public sealed class FirstSetupRequestValidator : AbstractValidator<FirstSetupRequest>
{
    public FirstSetupRequestValidator(IStringLocalizer localizer)
    {
        RuleFor(x => x.Name).NotEmpty().WithMessage(_ => localizer["Validation.Required"]).MaximumLength(200).WithMessage(_ => localizer["Validation.MaxLength", 200]);
        RuleFor(x => x.TaxId).NotEmpty().WithMessage(_ => localizer["Validation.Required"]).MaximumLength(32).WithMessage(_ => localizer["Validation.MaxLength", 32]);
        // No NotEmpty here, so an empty or null address part passes, because length checks ignore
        // null.
        RuleFor(x => x.Street).MaximumLength(200).WithMessage(_ => localizer["Validation.MaxLength", 200]);
        RuleFor(x => x.PostalCode).MaximumLength(16).WithMessage(_ => localizer["Validation.MaxLength", 16]);
        RuleFor(x => x.City).MaximumLength(100).WithMessage(_ => localizer["Validation.MaxLength", 100]);
        RuleFor(x => x.Country).MaximumLength(100).WithMessage(_ => localizer["Validation.MaxLength", 100]);

        // Child rules run once per account, so an empty list produces no errors.
        RuleForEach(x => x.BankAccounts).ChildRules(account =>
        {
            account.RuleFor(x => x.Number).NotEmpty().WithMessage(_ => localizer["Validation.Required"]).MaximumLength(50).WithMessage(_ => localizer["Validation.MaxLength", 50]);
            account.RuleFor(x => x.Name).NotEmpty().WithMessage(_ => localizer["Validation.Required"]).MaximumLength(100).WithMessage(_ => localizer["Validation.MaxLength", 100]);
            // Exactly three characters are needed, as in "EUR". A two-letter code fails with the
            // Required message, while a null currency passes.
            account.RuleFor(x => x.Currency).Length(3).WithMessage(_ => localizer["Validation.Required"]);
        });

        // When the flag is false, none of these four rules run. The warehouse fields are demanded
        // only together with the point of sale.
        When(x => x.CreatePointOfSale, () =>
        {
            RuleFor(x => x.PointOfSaleCode).NotEmpty().WithMessage(_ => localizer["Validation.Required"]).MaximumLength(16).WithMessage(_ => localizer["Validation.MaxLength", 16]);
            RuleFor(x => x.PointOfSaleName).NotEmpty().WithMessage(_ => localizer["Validation.Required"]).MaximumLength(200).WithMessage(_ => localizer["Validation.MaxLength", 200]);
            RuleFor(x => x.WarehouseCode).NotEmpty().WithMessage(_ => localizer["Validation.Required"]).MaximumLength(16).WithMessage(_ => localizer["Validation.MaxLength", 16]);
            RuleFor(x => x.WarehouseName).NotEmpty().WithMessage(_ => localizer["Validation.Required"]).MaximumLength(200).WithMessage(_ => localizer["Validation.MaxLength", 200]);
        });
    }
}
