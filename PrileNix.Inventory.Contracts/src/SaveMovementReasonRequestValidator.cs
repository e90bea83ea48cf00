/*
 * Checks a reason save request field by field, taking each error message from the injected
 * localizer; the length limits are passed as the format argument.
 */
using FluentValidation;

using Microsoft.Extensions.Localization;

namespace PrileNix.Inventory.Contracts;

/// <summary>Server-side validation for the reason editor: required code and name with length
/// limits, and mandatory, internal-only movement types.</summary>
public sealed class SaveMovementReasonRequestValidator : AbstractValidator<SaveMovementReasonRequest>
{
	public SaveMovementReasonRequestValidator(IStringLocalizer localizer)
	{
		RuleFor(x => x.Code).NotEmpty().WithMessage(_ => (string)localizer["Validation.Required"])
			.MaximumLength(16)
			.WithMessage(_ => (string)localizer["Validation.MaxLength", 16]);
		RuleFor(x => x.Name).NotEmpty().WithMessage(_ => (string)localizer["Validation.Required"])
			.MaximumLength(100)
			.WithMessage(_ => (string)localizer["Validation.MaxLength", 100]);
		// An empty list fails here, and the per-element rule below then has nothing to check.
		RuleFor(x => x.Types).NotEmpty().WithMessage(_ => (string)localizer["Validation.Required"]);
		// Tests every listed type with InternalStockDocuments.IsInternal, so one non-internal type
		// fails the request even if the others pass.
		RuleForEach(x => x.Types).Must(InternalStockDocuments.IsInternal)
			.WithMessage(_ => (string)localizer["Validation.InvalidValue"]);
	}
}
