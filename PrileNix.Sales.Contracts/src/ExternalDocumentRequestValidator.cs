/*
 * Validates an external sales document request with FluentValidation and returns messages from the
 * injected localizer, passing limits as format arguments. Header rules cover type, number, dates
 * and lengths, invoice-only rules add customer and KSeF checks, and child rules check each line.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;

namespace PrileNix.Sales.Contracts;

public sealed class ExternalDocumentRequestValidator : AbstractValidator<ExternalDocumentRequest>
{
    public ExternalDocumentRequestValidator(IStringLocalizer localizer)
    {
        // Only Invoice and Receipt pass; any other enum value is reported with the generic
        // required message.
        RuleFor(x => x.Type).Must(t => t is SalesDocumentType.Invoice or SalesDocumentType.Receipt)
            .WithMessage(_ => localizer["Validation.Required"]);
        RuleFor(x => x.Number).NotEmpty().WithMessage(_ => localizer["Validation.Required"])
            .MaximumLength(32).WithMessage(_ => localizer["Validation.MaxLength", 32]);
        // NotEmpty rejects the property type's default value as well as null.
        RuleFor(x => x.IssueDate).NotEmpty().WithMessage(_ => localizer["Validation.Required"]);

        // Invoices require a real customer.
        RuleFor(x => x.CustomerId).NotEmpty().When(x => x.Type == SalesDocumentType.Invoice)
            .WithMessage(_ => localizer["Validation.Required"]);

        // Only invoices need a national e-invoice number, and WithoutKsefNumber waives it;
        // receipts are never checked.
        RuleFor(x => x.KsefNumber).NotEmpty()
            .When(x => x.Type == SalesDocumentType.Invoice && !x.WithoutKsefNumber)
            .WithMessage(_ => localizer["Sales.External.KsefRequired"]);
        // The format check runs only when the number is non-blank, so a missing number yields just
        // the required message, not an invalid one too.
        RuleFor(x => x.KsefNumber).Must(KsefNumbers.IsValid)
            .When(x => x.Type == SalesDocumentType.Invoice && !x.WithoutKsefNumber && !string.IsNullOrWhiteSpace(x.KsefNumber))
            .WithMessage(_ => localizer["Sales.External.KsefInvalid"]);
        RuleFor(x => x.FiscalPrinterNumber).MaximumLength(32)
            .WithMessage(_ => localizer["Validation.MaxLength", 32]);
        RuleFor(x => x.Notes).MaximumLength(2000).WithMessage(_ => localizer["Validation.MaxLength", 2000]);

        // NotEmpty fails for an empty list, giving one message about needing at least one line.
        RuleFor(x => x.Lines).NotEmpty().WithMessage(_ => localizer["Validation.AtLeastOneLine"]);
        // Errors from these child rules are reported under each line's indexed path, such as
        // Lines[0].Quantity.
        RuleForEach(x => x.Lines).ChildRules(line =>
        {
            line.RuleFor(l => l.ProductId).NotEmpty().WithMessage(_ => localizer["Validation.Required"]);
            line.RuleFor(l => l.Quantity).GreaterThan(0).WithMessage(_ => localizer["Validation.Positive"]);
            line.RuleFor(l => l.NetPrice).GreaterThanOrEqualTo(0).WithMessage(_ => localizer["Validation.NotNegative"]);
            line.RuleFor(l => l.ListPrice).GreaterThanOrEqualTo(0)
                .WithMessage(_ => localizer["Validation.NotNegative"]);
            // Both bounds are inclusive, so -1000 and 100 pass; the message receives them as
            // decimals.
            line.RuleFor(l => l.DiscountPercent).InclusiveBetween(-1000, 100)
                .WithMessage(_ => localizer["Validation.Range", -1000m, 100m]);
            line.RuleFor(l => l.Name).MaximumLength(200).WithMessage(_ => localizer["Validation.MaxLength", 200]);
            line.RuleFor(l => l.Description).MaximumLength(1000).WithMessage(_ => localizer["Validation.MaxLength", 1000]);
        });
    }
}
