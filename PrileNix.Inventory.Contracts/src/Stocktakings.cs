/*
 * Request and result shapes for stocktaking, plus a FluentValidation validator for opening one.
 * The validator takes an IStringLocalizer, and each message is built by a lambda, so the text is
 * looked up only when a rule fails.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;

namespace PrileNix.Inventory.Contracts;

public sealed record StocktakingDto(
    Guid Id,
    string Number,
    Guid WarehouseId,
    string WarehouseCode,
    string WarehouseName,
    StocktakingKind Kind,
    StocktakingStatus Status,
    IReadOnlyList<Guid> CategoryIds,
    string? Committee,
    string? Note,
    DateTimeOffset OpenedAt,
    string OpenedBy,
    DateTimeOffset? ApprovedAt,
    string? ApprovedBy,
    bool? UncountedAsZero,
    Guid? ReceiptId,
    string? ReceiptNumber,
    Guid? IssueId,
    string? IssueNumber,
    IReadOnlyList<StocktakingLineDto> Lines,
    IReadOnlyList<StocktakingCountDto> RecentCounts);

public sealed class OpenStocktakingRequest
{
    public Guid WarehouseId { get; set; }
    public StocktakingKind Kind { get; set; }

    /// <summary>
    /// Both lists start empty, so the scope rule can add their counts directly; with Kind Full they
    /// may stay empty.
    /// </summary>
    public List<Guid> CategoryIds { get; set; } = [];
    public List<Guid> ProductIds { get; set; } = [];
    public string? Committee { get; set; }
    public string? Note { get; set; }
}

public sealed class OpenStocktakingRequestValidator : AbstractValidator<OpenStocktakingRequest>
{
    /// <summary>
    /// The scope rule checks the whole request. For example, Kind Full with both lists empty
    /// passes. Any other kind with zero categories and zero products fails, while two categories
    /// and no products passes.
    /// </summary>
    public OpenStocktakingRequestValidator(IStringLocalizer localizer)
    {
        // NotEmpty on a Guid rejects Guid.Empty, which is what an omitted WarehouseId binds to.
        RuleFor(x => x.WarehouseId).NotEmpty()
            .WithMessage(_ => localizer["Validation.Required"]);
        // Бүрэн биш бол тооллогод юу ч орохгүй тайлбар болно.
        RuleFor(x => x).Must(x => x.Kind == StocktakingKind.Full
                || x.CategoryIds.Count + x.ProductIds.Count > 0)
            .WithMessage(_ => localizer["Inventory.Stocktaking.Validation.Scope"]);
        // MaximumLength lets null through, so Committee and Note stay optional and are capped only
        // when given.
        RuleFor(x => x.Committee).MaximumLength(1000)
            .WithMessage(_ => localizer["Validation.MaxLength", 1000]);
        RuleFor(x => x.Note).MaximumLength(1000)
            .WithMessage(_ => localizer["Validation.MaxLength", 1000]);
    }
}

public sealed class CountRequest
{
    public Guid? ProductId { get; set; }
    public string? Code { get; set; }
    /// <summary>
    /// A request that omits Quantity carries 1.
    /// </summary>
    public decimal Quantity { get; set; } = 1;
    public CountMode Mode { get; set; }
}

public sealed record ImportCountsRequest(string Content);

public sealed record ImportCountsResultDto(
    int Lines,
    int Counted,
    IReadOnlyList<string> Unknown);

public sealed class ApproveStocktakingRequest
{
    /// <summary>
    /// Defaults to false when omitted, while StocktakingDto carries this value as a nullable bool.
    /// </summary>
    public bool UncountedAsZero { get; set; }
}
