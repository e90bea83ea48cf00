using FluentValidation;
using Microsoft.Extensions.Localization;

namespace PrileNix.Sales.Contracts;

/// <summary>Wire shape of a <c>CustomerGroup</c>.</summary>
public sealed record CustomerGroupDto(
    Guid Id,
    string Code,
    string Name,
    bool IsActive,
    string? PaymentMethod,
    int? PaymentTermDays,
    decimal? DiscountPercent,
    int CustomerCount);

/// <summary>The admin payload shape for creating or updating a customer group.</summary>
public sealed class SaveCustomerGroupRequest
{
    public string Code { get; set; } = "";

    public string Name { get; set; } = "";

    public bool IsActive { get; set; } = true;

    public string? PaymentMethod { get; set; }

    public int? PaymentTermDays { get; set; }

    public decimal? DiscountPercent { get; set; }
}

public sealed class SaveCustomerGroupRequestValidator : AbstractValidator<SaveCustomerGroupRequest>
{
    public SaveCustomerGroupRequestValidator(IStringLocalizer localizer)
    {
        // Empty and over-length codes get separate localized messages, and the 20 is passed so the
        // text can show the limit.
        RuleFor(x => x.Code).NotEmpty().WithMessage(localizer["Validation.Required"]).MaximumLength(20).WithMessage(localizer["Validation.MaxLength", 20]);
        RuleFor(x => x.Name).NotEmpty().WithMessage(localizer["Validation.Required"]).MaximumLength(100).WithMessage(localizer["Validation.MaxLength", 100]);
        // A null term skips the range check. A set value must be 0 to MaxPaymentTermDays
        // inclusive.
        RuleFor(x => x.PaymentTermDays).InclusiveBetween(0, SalesLimits.MaxPaymentTermDays).When(x => x.PaymentTermDays is not null).WithMessage(localizer["Validation.Range", 0, SalesLimits.MaxPaymentTermDays]);
        // The floor is 0, not SalesLimits.MinDiscount, so negative group discounts fail. The
        // message casts MaxDiscount to int so it shows 100; the check itself uses the decimal
        // bound.
        RuleFor(x => x.DiscountPercent).InclusiveBetween(0m, SalesLimits.MaxDiscount).When(x => x.DiscountPercent is not null).WithMessage(localizer["Validation.Range", 0, (int)SalesLimits.MaxDiscount]);
    }
}

/// <summary>Move customers into a group (or unassign with a null <see cref="GroupId"/>), optionally re-inheriting their Payment Terms.</summary>
public sealed class AssignCustomerGroupRequest
{
    /// <summary>The target group, or null to move the customers out of any group.</summary>
    public Guid? GroupId { get; set; }

    public List<Guid> CustomerIds { get; set; } = [];

    /// <summary>
    /// Defaults to true, so a caller that omits it re-inherits the group's Payment Terms.
    /// </summary>
    public bool InheritTerms { get; set; } = true;
}
