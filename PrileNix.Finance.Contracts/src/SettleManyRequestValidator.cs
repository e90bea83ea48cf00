/*
 * Defines the bulk-settle request and its FluentValidation rules, with all messages taken from the
 * injected localizer. A null DateMode passes, and Date is checked only when DateMode is Chosen.
 */
using System;
using System.Collections.Generic;
using FluentValidation;
using Microsoft.Extensions.Localization;

namespace PrileNix.Finance.Contracts;

public sealed class SettleManyRequest
{
    public List<Guid> SettlementIds { get; set; } = new();
    public Guid RegisterId { get; set; }
    public SettleDateMode? DateMode { get; set; }
    public bool OneOperation { get; set; }
    /// <summary>Обязательна при DateMode=Chosen.</summary>
    public DateOnly? Date { get; set; }
}

public sealed class SettleManyRequestValidator : AbstractValidator<SettleManyRequest>
{
    public SettleManyRequestValidator(IStringLocalizer localizer)
    {
        RuleFor(x => x.SettlementIds).NotEmpty().WithMessage(_ => localizer["Validation.Required"]);
        // Together with NotEmpty above, the list must hold 1 to 500 ids, so a request with 501 ids
        // fails here.
        RuleFor(x => x.SettlementIds.Count).LessThanOrEqualTo(500)
            .WithMessage(_ => localizer["Validation.Range", 1, 500]);
        // NotEmpty on a Guid rejects Guid.Empty.
        RuleFor(x => x.RegisterId).NotEmpty().WithMessage(_ => localizer["Validation.Required"]);
        RuleFor(x => x.DateMode).IsInEnum().When(x => x.DateMode is not null)
            .WithMessage(_ => localizer["Validation.Required"]);
        // A Date supplied in any other mode is not rejected.
        RuleFor(x => x.Date).NotNull()
            .When(x => x.DateMode == SettleDateMode.Chosen).WithMessage(_ => localizer["Validation.Required"]);
    }
}
