/*
 * Declares a domain event that carries a sales document's identity, customer details, issue and
 * due dates, payment method, gross total, point of sale and an optional currency. It also declares
 * a FluentValidation validator for update requests that requires a non-empty line list and checks
 * each line on its own, with messages taken from the injected localizer.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;
using System.Text.Json.Serialization;
using PrileNix.Contracts.Events;

namespace PrileNix.Sales.Contracts;

public sealed record SalesDocumentChangedEvent(
    Guid DocumentId,
    string Number,
    SalesDocumentType Type,
    Guid? CustomerId,
    string? CustomerName,
    string? CustomerTaxId,
    DateTimeOffset IssuedAt,
    DateOnly? DueDate,
    string? PaymentMethod,
    decimal GrossTotal,
    Guid? PointOfSaleId) : DomainEvent
{
    /// <summary>
    /// Init-only and outside the positional parameters, so it can only be set in an object
    /// initializer and is otherwise null.
    /// </summary>
    public DocumentCurrencyDto? Currency { init; get; }
}

public sealed class UpdateSalesDocumentRequestValidator : AbstractValidator<UpdateSalesDocumentRequest>
{
    public UpdateSalesDocumentRequestValidator(IStringLocalizer localizer)
    {
        RuleFor(x => x.Lines)
            .NotEmpty().WithMessage(_ => localizer["Validation.Required"]);
        // The line rules run only when Lines is non-null.
        RuleForEach(x => x.Lines).ChildRules(line =>
        {
            line.RuleFor(l => l.ProductId).NotEmpty().WithMessage(_ => localizer["Validation.Required"]);
            line.RuleFor(l => l.Name).NotEmpty().WithMessage(_ => localizer["Validation.Required"]).MaximumLength(300).WithMessage(_ => localizer["Validation.MaxLength", 300]);
            // Zero quantity fails here, while a zero list price on the next line passes.
            line.RuleFor(l => l.Quantity).GreaterThan(0).WithMessage(_ => localizer["Validation.Positive"]);
            line.RuleFor(l => l.ListPrice).GreaterThanOrEqualTo(0).WithMessage(_ => localizer["Validation.InvalidValue"]);
            // Both ends pass: 0 and 100 are accepted, 100.5 is not.
            line.RuleFor(l => l.VatRate).InclusiveBetween(0, 100).WithMessage(_ => localizer["Validation.InvalidValue"]);
        });
    }
}
