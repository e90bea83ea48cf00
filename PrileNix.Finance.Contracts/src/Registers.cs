using FluentValidation;
using Microsoft.Extensions.Localization;

namespace PrileNix.Finance.Contracts;

/// <summary>A cash register or bank account with its point of sale (cash) or account number (bank).</summary>
public sealed record RegisterDto(
    Guid Id,
    string Code,
    string Name,
    RegisterType Type,
    Guid? PointOfSaleId,
    string? PointOfSaleName,
    string? BankAccountNumber,
    bool IsActive,
    int Order);

/// <summary>One choice in a picker: the stored value and its caption.</summary>
public sealed record RegisterChoiceDto(string Value, string Text);

/// <summary>Active points of sale (for cash registers) and company bank accounts (for bank ones).</summary>
public sealed record RegisterChoicesDto(
    IReadOnlyList<RegisterChoiceDto> PointsOfSale,
    IReadOnlyList<RegisterChoiceDto> BankAccounts);

/// <summary>Create/edit form of a register; code and type are fixed after creation.</summary>
public sealed class SaveRegisterRequest
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public RegisterType Type { get; set; }
    public Guid? PointOfSaleId { get; set; }
    public string? BankAccountNumber { get; set; }
    public bool IsActive { get; set; } = true;
    public int Order { get; set; }
}

public sealed class SaveRegisterRequestValidator : AbstractValidator<SaveRegisterRequest>
{
    public SaveRegisterRequestValidator(IStringLocalizer localizer)
    {
        RuleFor(x => x.Code).NotEmpty().WithMessage(_ => localizer["Validation.Required"])
            .MaximumLength(RegisterRules.MaxCodeLength)
            .WithMessage(_ => localizer["Validation.MaxLength", RegisterRules.MaxCodeLength])
            .Matches(RegisterRules.CodePattern).WithMessage(_ => localizer["Validation.InvalidValue"]);
        RuleFor(x => x.Name).NotEmpty().WithMessage(_ => localizer["Validation.Required"])
            .MaximumLength(100).WithMessage(_ => localizer["Validation.MaxLength", 100]);
        RuleFor(x => x.BankAccountNumber).MaximumLength(64).WithMessage(_ => localizer["Validation.MaxLength", 64]);
    }
}
