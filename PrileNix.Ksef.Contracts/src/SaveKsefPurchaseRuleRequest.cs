using FluentValidation;
using Microsoft.Extensions.Localization;
using PrileNix.Finance.Contracts;

namespace PrileNix.Ksef.Contracts;

public sealed class SaveKsefPurchaseRuleRequest
{
    /// <summary>Seller NIP as typed.</summary>
    public string SellerNip { get; set; } = "";

    /// <summary>Snapshot of the seller's name, for display on the rule row.</summary>
    public string SellerName { get; set; } = "";

    public KsefPurchaseKind Kind { get; set; }

    /// <summary>Category (drives the GL account and, by default, the VAT deduction); <c>null</c>
    /// for a cost center-only rule.</summary>
    public Guid? CategoryId { get; set; }

    /// <summary>Override of the category deduction — <c>null</c> inherits the category's.</summary>
    public VatDeduction? Deduction { get; set; }

    /// <summary>Cost-center (point of sale) dimension — the branch to post the GL entry against.</summary>
    public Guid? PointOfSaleId { get; set; }

    /// <summary>
    /// Defaults to true, so a request that omits the flag saves an active rule.
    /// </summary>
    public bool IsActive { get; set; } = true;

    public string? Description { get; set; }

    public bool AutoRegister { get; set; }
}

/// <summary>
/// Validator for <see cref="SaveKsefPurchaseRuleRequest"/>. <see cref="KsefPurchaseKind"/> (optional
/// <see cref="VatDeduction"/>) are enums (<c>IsInEnum()</c> guard). Every <c>WithMessage</c> uses a
/// localized message.
/// </summary>
public sealed class SaveKsefPurchaseRuleRequestValidator : AbstractValidator<SaveKsefPurchaseRuleRequest>
{
    public SaveKsefPurchaseRuleRequestValidator(IStringLocalizer localizer)
    {
        // NotEmpty also rejects whitespace, and the "" default makes an omitted NIP fail here.
        RuleFor(x => x.SellerNip).NotEmpty()
            .WithMessage(_ => localizer["Validation.Required"]);

        RuleFor(x => x.SellerName).NotEmpty()
            .WithMessage(_ => localizer["Validation.Required"])
            .MaximumLength(300).WithMessage(_ => localizer["Validation.MaxLength", 300]);

        // A null Description passes; only text over 500 characters fails.
        RuleFor(x => x.Description).MaximumLength(500)
            .WithMessage(_ => localizer["Validation.MaxLength", 500]);

        RuleFor(x => x.Kind).IsInEnum();
        // Null passes IsInEnum, so leaving Deduction unset to inherit the category's deduction
        // stays valid; only undefined numeric values fail.
        RuleFor(x => x.Deduction).IsInEnum();
    }
}
