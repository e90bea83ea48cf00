using System;
using System.Collections.Generic;

namespace PrileNix.Catalog.Contracts;

/// <summary>A catalog product (Nomenklatura+): net price + VAT code (rate resolved by the VAT resolver); stock-managed when Kind==Goods; definition-driven CustomFields.</summary>
public sealed record ProductDto(
    Guid Id,
    string Code,
    string Name,
    string UnitCode,
    decimal NetPrice,
    decimal VatRate,
    bool IsActive,
    IReadOnlyDictionary<string, string>? CustomFields = null,
    // Additions (appended — positional args stay compatible).
    string VatCode = "",
    IReadOnlyList<string>? Barcodes = null,
    string? Image = null,
    ProductKind Kind = ProductKind.Goods)
{
    /// <summary>True for service products (non-physical; skipped by stock movements).</summary>
    public bool IsService => Kind == ProductKind.Service;

    // Invoice-metadata fields (FA_3 / KSeF). Appended as init-only props so the positional
    // ctor arity stays compatible while the Task-3 mapper optionally carries them.
    public string? Gtu { get; init; }
    /// <summary>
    /// These are init-only, so they can be set only in an object initializer next to the positional
    /// constructor. A caller that uses only the constructor leaves them null.
    /// </summary>
    public string? Cn { get; init; }
    /// <summary>
    /// Record equality includes these members. Dictionary-typed members such as CustomFields and
    /// CurrencyPrices compare by reference, so two products with equal contents in separate
    /// dictionaries are not equal.
    /// </summary>
    public string? Pkwiu { get; init; }
    /// <summary>Whether the product is exempt (załącznik nr 15 / TaxExemption ANNEX_15); drives the invoice FA_3 exemption annotation.</summary>
    public bool Annex15 { get; init; }

    /// <summary>Purchase VAT code (e.g. "Z23" for services) — decides input-VAT deductibility.</summary>
    public string? PurchaseVatCode { get; init; }

    /// <summary>Resolved purchase VAT rate — written back by the VAT resolver.</summary>
    public decimal? PurchaseVatRate { get; init; }

    /// <summary>Currency code → price overrides for this product.</summary>
    public IReadOnlyDictionary<string, decimal> CurrencyPrices { get; init; } = new Dictionary<string, decimal>();
}
