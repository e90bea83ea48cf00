using System.Collections.Generic;
using FluentValidation;
using Microsoft.Extensions.Localization;
using PrileNix.Contracts.Forms;

namespace PrileNix.Catalog.Contracts;

/// <summary>
/// Product create/edit request. Used directly as the form model + binding target:
/// the form fields bind (PascalCase ⇄ camelCase) straight onto these properties.
/// <c>CustomFields</c> carries the <c>catalog.product</c> definition-driven values
/// (binds to CustomFields.&lt;key&gt;).
/// </summary>
public sealed class SaveProductRequest : IHasCustomFields
{
    /// <summary>
    /// Starts empty rather than null, so an unset code fails the NotEmpty rule.
    /// </summary>
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// The "pcs" default already satisfies the UnitCode NotEmpty rule, so a form that omits the
    /// unit still validates.
    /// </summary>
    public string UnitCode { get; set; } = "pcs";
    /// <summary>
    /// A percentage, not a fraction: 23 means 23%. The validator accepts 0 through 100 inclusive.
    /// </summary>
    public decimal VatRate { get; set; } = 23m;
    public bool IsActive { get; set; } = true;

    public Dictionary<string, string> CustomFields { get; set; } = new();
    public List<System.Guid> CategoryIds { get; set; } = new();

    /// <summary>Kind: goods (physical, stock-managed) or service (non-physical; skipped by stock).</summary>
    public ProductKind Kind { get; set; }

    /// <summary>Net sale price (prices are NET — VatRate holds the rate).</summary>
    public decimal NetPrice { get; set; }

    /// <summary>VAT code (e.g. "S23"); rate written back by the VAT resolver.</summary>
    public string? VatCode { get; set; }

    /// <summary>Purchase VAT code (e.g. "Z23", service) — decides deductibility.</summary>
    public string? PurchaseVatCode { get; set; }

    /// <summary>Per-currency price overrides (currency code → amount).</summary>
    public Dictionary<string, decimal> CurrencyPrices { get; set; } = new();

    public List<BarcodeDto> Barcodes { get; set; } = new();

    /// <summary>End-line short description / legacy Description.</summary>
    public string? ShortDescription { get; set; }

    /// <summary>Description / legacy Description2.</summary>
    public string? Description { get; set; }

    /// <summary>Zewnętrzny / legacy External.</summary>
    public bool External { get; set; }

    /// <summary>Digital GTU (divisible gtu_11: GTU_01–GTU_13). Optional metadata for FA_3 / KSeF.</summary>
    public string? Gtu { get; set; }

    /// <summary>TARIC / CN code (PL_CLASS_PRODUCT_TYPE_CN_CODE). Optional metadata.</summary>
    public string? Cn { get; set; }

    /// <summary>PKWiU code (PL_CLASS_PRODUCT_TYPE_PKWIU_CODE). Optional metadata.</summary>
    public string? Pkwiu { get; set; }

    /// <summary>Whether the product is exempt (załącznik nr 15 / TaxExemption ANNEX_15).</summary>
    public bool Annex15 { get; set; }

    /// <summary>Code translations: culture → { column → translated text }. The base row stays
    /// the source of truth; non-default-culture entries land in catalog.product_translation.
    /// Also carries TaxPrintName translations (sales-invoice localization).</summary>
    public Dictionary<string, Dictionary<string, string>> Translations { get; set; } = new();
}

/// <summary>Tablica 15 bulk apply: set the załącznik-nr-15 (TaxExemption ANNEX_15) flag on many products at once.</summary>
public sealed class SetProductsAnnex15Request
{
    public List<System.Guid> ProductIds { get; set; } = new();
    public bool Annex15 { get; set; }
}

/// <summary>
/// Only the fields named in rules are checked; Kind, VatCode, CurrencyPrices, Barcodes,
/// CustomFields and Translations pass through unvalidated.
/// </summary>
public sealed class SaveProductRequestValidator : AbstractValidator<SaveProductRequest>
{
    /// <summary>
    /// Messages are built in lambdas, so the localizer is read only when a rule fails, under the
    /// culture current at that moment.
    /// </summary>
    public SaveProductRequestValidator(IStringLocalizer localizer)
    {
        RuleFor(x => x.Code).NotEmpty().WithMessage(_ => localizer["Validation.Required"])
            .MaximumLength(32).WithMessage(_ => localizer["Validation.MaxLength", 32]);

        RuleFor(x => x.Name).NotEmpty().WithMessage(_ => localizer["Validation.Required"])
            .MaximumLength(200).WithMessage(_ => localizer["Validation.MaxLength", 200]);

        RuleFor(x => x.UnitCode).NotEmpty().WithMessage(_ => localizer["Validation.Required"]);

        // Zero is accepted; only negative prices fail.
        RuleFor(x => x.NetPrice).GreaterThanOrEqualTo(0).WithMessage(_ => localizer["Validation.NotNegative"]);

        RuleFor(x => x.VatRate).InclusiveBetween(0m, 100m)
            .WithMessage(_ => localizer["Validation.Range", 0, 100]);

        // No When guard: this rule also runs for null or blank codes, so TryGtu alone decides
        // whether an absent code passes. The parsed value is discarded; the Cn and Pkwiu rules
        // below work the same way.
        RuleFor(x => x.Gtu).Must(v => ProductClassification.TryGtu(v, out _))
            .WithMessage(_ => localizer["Catalog.Codes.GtuInvalid"]);

        RuleFor(x => x.Cn).Must(v => ProductClassification.TryCn(v, out _))
            .WithMessage(_ => localizer["Catalog.Codes.CnInvalid"]);

        RuleFor(x => x.Pkwiu).Must(v => ProductClassification.TryPkwiu(v, out _))
            .WithMessage(_ => localizer["Catalog.Codes.PkwiuInvalid"]);
    }
}
