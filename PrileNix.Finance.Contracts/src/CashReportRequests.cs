/*
 * Request bodies for opening and closing cash reports and for saving or updating cash operations,
 * with FluentValidation validators whose messages come from an injected IStringLocalizer.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;

namespace PrileNix.Finance.Contracts;

public sealed class OpenReportRequest
{
    public DateOnly? FromDate { get; set; }
    public decimal? OpeningBalance { get; set; }
}

public sealed class CloseReportRequest
{
    public DateOnly? ToDate { get; set; }
}

public sealed class SaveOperationRequest
{
    public Guid RegisterId { get; set; }
    public CashDirection Direction { get; set; }
    public DateOnly? Date { get; set; }
    public decimal Amount { get; set; }
    public Guid? CustomerId { get; set; }
    public string? Description { get; set; }
    public string? CounterpartyAccount { get; set; }
    /// <summary>
    /// Starts as an empty list, so a request without allocations validates with nothing for
    /// RuleForEach to check.
    /// </summary>
    public List<AllocationRequest> Allocations { get; set; } = [];
}

public sealed class AllocationRequest
{
    public Guid SettlementId { get; set; }
    public decimal? Amount { get; set; }
    public decimal? CurrencyAmount { get; set; }
}

public sealed class SaveOperationRequestValidator : AbstractValidator<SaveOperationRequest>
{
    /// <summary>
    /// Messages are lambdas, so the localizer is queried only when a rule fails.
    /// </summary>
    public SaveOperationRequestValidator(IStringLocalizer localizer)
    {
        // NotEmpty on a Guid rejects Guid.Empty.
        RuleFor(x => x.RegisterId)
            .NotEmpty().WithMessage(_ => localizer["Validation.Required"]);
        // IsInEnum rejects numeric values cast to CashDirection that match no defined member.
        RuleFor(x => x.Direction)
            .IsInEnum().WithMessage(_ => localizer["Validation.Required"]);
        RuleFor(x => x.Amount)
            .GreaterThan(0).WithMessage(_ => localizer["Validation.Positive"]);
        // MaximumLength passes a null Description; 500 also goes to the localized message as its
        // format argument.
        RuleFor(x => x.Description)
            .MaximumLength(500).WithMessage(_ => localizer["Validation.MaxLength", 500]);
        RuleForEach(x => x.Allocations).ChildRules(a =>
        {
            // Each allocation amount is optional: null skips the check, 0 or below fails, 0.01
            // passes.
            a.RuleFor(x => x.Amount).GreaterThan(0m).When(x => x.Amount is not null)
                .WithMessage(_ => localizer["Validation.Positive"]);
            a.RuleFor(x => x.CurrencyAmount).GreaterThan(0m).When(x => x.CurrencyAmount is not null)
                .WithMessage(_ => localizer["Validation.Positive"]);
        });
    }
}

public sealed class UpdateOperationRequest
{
    /// <summary>
    /// Unlike SaveOperationRequest.Date this is not nullable, so an omitted date arrives as
    /// default(DateOnly), which NotEmpty below rejects.
    /// </summary>
    public DateOnly Date { get; set; }
    public decimal Amount { get; set; }
    public Guid? CustomerId { get; set; }
    public string? Description { get; set; }
    public string? CounterpartyAccount { get; set; }
}

public sealed class UpdateOperationRequestValidator : AbstractValidator<UpdateOperationRequest>
{
    public UpdateOperationRequestValidator(IStringLocalizer localizer)
    {
        RuleFor(x => x.Date).NotEmpty().WithMessage(_ => localizer["Validation.Required"]);
        RuleFor(x => x.Amount).GreaterThan(0).WithMessage(_ => localizer["Validation.Positive"]);
        RuleFor(x => x.Description)
            .MaximumLength(500).WithMessage(_ => localizer["Validation.MaxLength", 500]);
    }
}
