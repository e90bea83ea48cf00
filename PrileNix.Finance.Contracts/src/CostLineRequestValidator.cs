/*
 * Validates one cost line: the VAT code must be known, net must be nonzero, VAT must be zero for
 * no-VAT codes, and a stated VAT must lie within 0.05 of the amount CostVat computes. Error texts
 * come from the localizer.
 */
using System;
using FluentValidation;
using Microsoft.Extensions.Localization;

namespace PrileNix.Finance.Contracts;

/// <summary>FluentValidation rules for a single cost line.</summary>
public sealed class CostLineRequestValidator : AbstractValidator<CostLineRequest>
{
    public CostLineRequestValidator(IStringLocalizer localizer)
    {
        RuleFor(x => x.VatCode)
            .Must(CostVat.IsKnownCode).WithMessage(_ => localizer["Validation.InvalidValue"]);

        RuleFor(x => x.Net)
            .NotEqual(0m).WithMessage(_ => localizer["Finance.Cost.Validation.Net"]);

        RuleFor(x => x.Vat)
            .Equal(0m).When(x => CostVat.IsNoVat(x.VatCode))
            .WithMessage(_ => localizer["Finance.Cost.Validation.NoVat"]);

        // A null Vat always passes. Otherwise, if VatOf gives 23.00, then 23.04 passes and 23.06
        // fails. WithName reports the error under Vat, not the whole line.
        RuleFor(x => x)
            .Must(x => x.Vat is null || Math.Abs(x.Vat.Value - CostVat.VatOf(x.Net, x.VatCode)) <= 0.05m)
            .WithName("Vat")
            .WithMessage(_ => localizer["Finance.Cost.Validation.Vat", 0.05m]);
    }
}
