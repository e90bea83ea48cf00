using FluentValidation;

using Microsoft.Extensions.Localization;

namespace PrileNix.Inventory.Contracts;

/// <summary>Server-side validation for the internal-document save endpoint. A reason code is
/// required only for the types that need one. Text fields have length limits. Each line
/// needs a product and a positive quantity.</summary>
public sealed class SaveInternalDocumentRequestValidator : AbstractValidator<SaveInternalDocumentRequest>
{
	public SaveInternalDocumentRequestValidator(IStringLocalizer localizer)
	{
		RuleFor(x => x.Type).Must(InternalStockDocuments.IsInternal)
			.WithMessage(_ => (string)localizer["Validation.InvalidValue"]);
		RuleFor(x => x.WarehouseId).NotEmpty().WithMessage(_ => (string)localizer["Validation.Required"]);

		// For types that NeedsReason does not accept, the reason code is not checked at all.
		RuleFor(x => x.ReasonCode).NotEmpty().WithMessage(_ => (string)localizer["Validation.Required"])
			.When(x => InternalStockDocuments.NeedsReason(x.Type));

		// Null text passes these limits. The number given to the localizer fills in the message,
		// so it must stay equal to the limit.
		RuleFor(x => x.Note).MaximumLength(500)
			.WithMessage(_ => (string)localizer["Validation.MaxLength", 500]);
		RuleFor(x => x.OrderNumber).MaximumLength(64)
			.WithMessage(_ => (string)localizer["Validation.MaxLength", 64]);
		RuleFor(x => x.ProtocolDescription).MaximumLength(4000)
			.WithMessage(_ => (string)localizer["Validation.MaxLength", 4000]);
		RuleFor(x => x.ProtocolPersons).MaximumLength(1000)
			.WithMessage(_ => (string)localizer["Validation.MaxLength", 1000]);

		RuleFor(x => x.Lines).NotEmpty().WithMessage(_ => (string)localizer["Validation.AtLeastOneLine"]);
		// An empty list fails only the rule above. Each line then reports its own errors.
		RuleForEach(x => x.Lines).ChildRules(line =>
		{
			line.RuleFor(l => l.ProductId).NotEmpty()
				.WithMessage(_ => (string)localizer["Validation.Required"]);
			// Zero is rejected as well as negative quantities.
			line.RuleFor(l => l.Quantity).GreaterThan(0).WithMessage(_ => (string)localizer["Validation.Positive"]);
			// Price is optional; only a negative one is invalid.
			line.RuleFor(l => l.UnitPrice).GreaterThanOrEqualTo(0)
				.WithMessage(_ => (string)localizer["Validation.NotNegative"])
				.When(l => l.UnitPrice is not null);
		});
	}
}
