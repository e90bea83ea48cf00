/*
 * Builds FluentValidation rules for a direct-sale request in the constructor, with every message
 * looked up through the injected localizer. Header fields are checked first; then the customer
 * rule is applied only when the document type is Invoice. Each sale line is checked through nested
 * child rules.
 */
using System;
using System.Linq;
using FluentValidation;
using Microsoft.Extensions.Localization;

namespace PrileNix.Sales.Contracts;

/// <summary>
/// SoC validation for DirectSaleRequest (cross-field: customer rule governed by process type)
/// #Validator[DirectSaleRequest] #SoC
/// </summary>
public sealed class DirectSaleRequestValidator : AbstractValidator<DirectSaleRequest>
{
    public DirectSaleRequestValidator(IStringLocalizer localizer)
    {
        // Caps the extension map at 20 entries, keys at 64 characters and values at 500, with a
        // null value counting as length 0. All three limits report the same 500-length message.
        RuleFor(x => x.Extensions)
            .Must(e => e.Count <= 20 && e.All(p => p.Key.Length <= 64 && (p.Value?.Length ?? 0) <= 500))
            .WithMessage(_ => localizer["Validation.MaxLength", 500]);

        // Any type other than Invoice or Receipt fails here with the Required message.
        RuleFor(x => x.Type).Must(t => t is SalesDocumentType.Invoice or SalesDocumentType.Receipt)
            .WithMessage(_ => localizer["Validation.Required"]);

        // SoC: Required only for type Invoice; akış tipi sorar
        RuleFor(x => x.CustomerId)
            .NotEmpty().WithMessage(_ => localizer["Validation.Required"]).When(x => x.Type == SalesDocumentType.Invoice);

        RuleFor(x => x.PaidAmount).GreaterThanOrEqualTo(0).WithMessage(_ => localizer["Validation.NotNegative"]);
        // Negative discounts are accepted down to -1000 and both bounds are inclusive, so 100
        // passes and 100.01 fails.
        RuleFor(x => x.DiscountPercent).InclusiveBetween(-1000, 100)
            .WithMessage(_ => localizer["Validation.Range", -1000m, 100m]);
        RuleFor(x => x.CustomerOrderNumber).MaximumLength(64).WithMessage(_ => localizer["Validation.MaxLength", 64]);
        RuleFor(x => x.Notes).MaximumLength(2000).WithMessage(_ => localizer["Validation.MaxLength", 2000]);

        RuleFor(x => x.Lines).NotEmpty().WithMessage(_ => localizer["Validation.AtLeastOneLine"]);
        // Child rules run once per line, so a request with three bad lines yields errors for each
        // line separately.
        RuleForEach(x => x.Lines).ChildRules(line =>
        {
            line.RuleFor(l => l.ProductId).NotEmpty().WithMessage(_ => localizer["Validation.Required"]);
            line.RuleFor(l => l.Quantity).GreaterThan(0).WithMessage(_ => localizer["Validation.Positive"]);
            line.RuleFor(l => l.NetPrice).GreaterThanOrEqualTo(0).WithMessage(_ => localizer["Validation.NotNegative"]);
            // The VAT rate must lie between 0 and 100 inclusive.
            line.RuleFor(l => l.VatRate).InclusiveBetween(0, 100).WithMessage(_ => localizer["Validation.Range", 0, 100]);
            line.RuleFor(l => l.ListPrice).GreaterThanOrEqualTo(0).WithMessage(_ => localizer["Validation.NotNegative"]);
            line.RuleFor(l => l.DiscountPercent).InclusiveBetween(-1000, 100)
                .WithMessage(_ => localizer["Validation.Range", -1000m, 100m]);
            line.RuleFor(l => l.Name).MaximumLength(200).WithMessage(_ => localizer["Validation.MaxLength", 200]);
            line.RuleFor(l => l.Description).MaximumLength(1000).WithMessage(_ => localizer["Validation.MaxLength", 1000]);
        });
    }
}
