using FluentValidation;
using Microsoft.Extensions.Localization;

namespace PrileNix.Sales.Contracts;

/// <summary>Validates <see cref="LoginLinkRequest"/> — email required, well-formed and at most 200 chars, and ReturnPath, when present, a portal path (<see cref="PortalPaths.IsValid"/>).</summary>
public sealed class LoginLinkRequestValidator : AbstractValidator<LoginLinkRequest>
{
    public LoginLinkRequestValidator(IStringLocalizer localizer)
    {
        RuleFor(x => x.Email)
            .NotEmpty().WithMessage(_ => localizer["Validation.Required"])
            .EmailAddress().WithMessage(_ => localizer["Validation.Email"])
            .MaximumLength(200).WithMessage(_ => localizer["Validation.MaxLength", 200]);
        // The When guard keeps null away from PortalPaths.IsValid, which reads path.Length first
        // and would throw on null.
        RuleFor(x => x.ReturnPath)
            .Must(PortalPaths.IsValid).WithMessage(_ => localizer["Validation.InvalidValue"])
            .When(x => x.ReturnPath is not null);
    }
}
