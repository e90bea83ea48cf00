/*
 * Defines FluentValidation rules for saving a cost document and a cost category, with every error
 * message looked up by key in the injected localizer. The cost-document validator checks the
 * request as a whole for a supplier, caps text lengths, orders dates against the issue date and
 * limits the line list. It then passes each line to CostLineRequestValidator.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;

namespace PrileNix.Finance.Contracts;

/// <summary>
/// Validates a cost-document save request before the handler runs.
/// </summary>
public sealed class SaveCostDocumentRequestValidator : AbstractValidator<SaveCostDocumentRequest>
{
    public SaveCostDocumentRequestValidator(IStringLocalizer localizer)
    {
        // At least one of SupplierId / SupplierName must be given.
        RuleFor(x => x)
            .Must(x => x.SupplierId.HasValue || !string.IsNullOrWhiteSpace(x.SupplierName))
            .WithName("SupplierName")
            .WithMessage(_ => localizer["Validation.Required"]);

        // A null name passes this length check, since presence is covered by the whole-request
        // rule above.
        RuleFor(x => x.SupplierName)
            .MaximumLength(200).WithMessage(_ => localizer["Validation.MaxLength", 200]);

        RuleFor(x => x.SupplierTaxId)
            .MaximumLength(32).WithMessage(_ => localizer["Validation.MaxLength", 32]);

        RuleFor(x => x.SupplierNumber)
            .NotEmpty().WithMessage(_ => localizer["Validation.Required"])
            .MaximumLength(64).WithMessage(_ => localizer["Validation.MaxLength", 64]);

        // default(DateOnly) is 0001-01-01, so an unset issue date is reported as missing.
        RuleFor(x => x.IssueDate)
            .NotEqual(default(DateOnly)).WithMessage(_ => localizer["Validation.Required"]);

        // Skipped when ReceivedDate is null; a received date equal to the issue date passes.
        RuleFor(x => x.ReceivedDate)
            .GreaterThanOrEqualTo(x => x.IssueDate)
            .When(x => x.ReceivedDate.HasValue)
            .WithMessage(_ => localizer["Finance.Cost.Validation.Received"]);

        RuleFor(x => x.DueDate)
            .GreaterThanOrEqualTo(x => x.IssueDate)
            .When(x => x.DueDate.HasValue)
            .WithMessage(_ => localizer["Finance.Settlement.Validation.DueDate"]);

        RuleFor(x => x.Description)
            .MaximumLength(1000).WithMessage(_ => localizer["Validation.MaxLength", 1000]);

        // The list must be non-empty and hold at most 20 lines. No two lines may share a (VatCode,
        // Deduction) pair, so lines with the same VatCode but different Deduction are accepted.
        RuleFor(x => x.Lines)
            .NotEmpty().WithMessage(_ => localizer["Finance.Cost.Validation.Lines"])
            .Must(l => l.Count <= 20).WithMessage(_ => localizer["Validation.InvalidValue"])
            .Must(l => l.Select(x => (x.VatCode, x.Deduction)).Distinct().Count() == l.Count)
            .WithMessage(_ => localizer["Finance.Cost.Validation.Duplicate"]);

        // One CostLineRequestValidator instance is built here and shared by every line.
        RuleForEach(x => x.Lines).SetValidator(new CostLineRequestValidator(localizer));
    }
}

/// <summary>Validator for <see cref="SaveCostCategoryRequest"/>.</summary>
public sealed class SaveCostCategoryRequestValidator
    : AbstractValidator<SaveCostCategoryRequest>
{
    public SaveCostCategoryRequestValidator(IStringLocalizer localizer)
    {
        RuleFor(x => x.Code)
            .NotEmpty().WithMessage(_ => localizer["Validation.Required"])
            .MaximumLength(16).WithMessage(_ => localizer["Validation.MaxLength", 16]);

        RuleFor(x => x.Name)
            .NotEmpty().WithMessage(_ => localizer["Validation.Required"])
            .MaximumLength(100).WithMessage(_ => localizer["Validation.MaxLength", 100]);
    }
}
