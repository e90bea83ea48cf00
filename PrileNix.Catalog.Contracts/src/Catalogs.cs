/*
 * Declares the catalog category contracts: a category read model, a save request with
 * FluentValidation rules, and small request records for moving categories or products, setting an
 * External flag and uploading an image as a data URL. The validator checks the name, the tolerance
 * range and three default classification codes, taking its messages from an injected localizer.
 */
using FluentValidation;

namespace PrileNix.Catalog.Contracts;

public sealed record CategoryDto(
    Guid Id, Guid? ParentId, string Name, int SortOrder, bool IsActive, bool External, bool Visible,
    string FullName, int ProductCount, bool HasChildren,
    Dictionary<string, Dictionary<string, string>> Translations,
    string? ImageMedium = null, string? ImageSmall = null)
{
    /// <summary>
    /// Unless an initializer sets it, this starts as ProductCodes.None.
    /// </summary>
    public ProductCodes DefaultCodes { get; init; } = ProductCodes.None;
    public decimal? ShipmentTolerance { get; init; }
}

public sealed class SaveCategoryRequest
{
    public Guid? ParentId { get; set; }
    public string Name { get; set; } = "";
    public bool IsActive { get; set; } = true;
    public bool External { get; set; }
    public decimal? ShipmentTolerance { get; set; }
    public string? DefaultGtu { get; set; }
    public string? DefaultCn { get; set; }
    public string? DefaultPkwiu { get; set; }
    public Dictionary<string, Dictionary<string, string>> Translations { get; set; } = new();
}

public sealed class SaveCategoryRequestValidator : FluentValidation.AbstractValidator<SaveCategoryRequest>
{
    public SaveCategoryRequestValidator(Microsoft.Extensions.Localization.IStringLocalizer localizer)
    {
        // NotEmpty also rejects whitespace-only names, and a 101-character name fails the length
        // rule.
        RuleFor(c => c.Name).NotEmpty().WithMessage(_ => localizer["Validation.Required"])
            .MaximumLength(100).WithMessage(_ => localizer["Validation.MaxLength", 100]);
        // FluentValidation skips range checks on a null value, so leaving the tolerance unset
        // passes.
        RuleFor(c => c.ShipmentTolerance).InclusiveBetween(0m, 100m).WithMessage(_ => localizer["Validation.Range", 0, 100m]);
        // The null-forgiving operator only silences the compiler warning, so an unset code still
        // reaches TryGtu as null.
        RuleFor(p => p.DefaultGtu).Must(v => ProductClassification.TryGtu(v!, out _)).WithMessage(_ => localizer["Catalog.Codes.GtuInvalid"]);
        RuleFor(p => p.DefaultCn).Must(v => ProductClassification.TryCn(v!, out _)).WithMessage(_ => localizer["Catalog.Codes.CnInvalid"]);
        RuleFor(p => p.DefaultPkwiu).Must(v => ProductClassification.TryPkwiu(v!, out _)).WithMessage(_ => localizer["Catalog.Codes.PkwiuInvalid"]);
    }
}

public sealed record MoveCategoryRequest(Guid? ParentId, int Position);

public sealed record MoveProductsRequest(Guid TargetId);

public sealed record BranchExternalRequest(bool External);
public sealed record UploadImageRequest(string DataUrl);
