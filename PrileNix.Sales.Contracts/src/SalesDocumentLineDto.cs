using System;
using System.Collections.Generic;

namespace PrileNix.Sales.Contracts;

/// <summary>
/// Pozycja dokumentu sprzedaży (surowe dane z wejścia POS).
/// </summary>
/// <param name="Id">Identyfikator pozycji dokumentu.</param>
/// <param name="ProductId">Identyfikator towaru w katalogu.</param>
/// <param name="ProductName">Nazwa towaru używana na dokumencie.</param>
/// <param name="Quantity">Ilość sprzedawanego towaru.</param>
/// <param name="NetPrice">Cena netto jednej sztuki.</param>
/// <param name="VatRate">Stawka VAT.</param>
/// <param name="NetValue">Wartość netto pozycji.</param>
/// <param name="VatValue">Wartość VAT pozycji.</param>
/// <param name="GrossValue">Wartość brutto pozycji.</param>
/// <param name="CustomFields">Dodatkowe wymiary i wartości dziedzinowe pozycji.</param>
public sealed record SalesDocumentLineDto(
    Guid Id,
    Guid ProductId,
    string ProductName,
    decimal Quantity,
    decimal NetPrice,
    decimal VatRate,
    decimal NetValue,
    decimal VatValue,
    decimal GrossValue,
    IReadOnlyDictionary<string, string> CustomFields)
{
    /// <summary>
    /// These init-only members join the record's generated equality and are copied by
    /// with-expressions, like the positional parameters.
    /// </summary>
    public int No { get; init; }
    public string? Gtu { get; init; }
    public string? Cn { get; init; }
    public string? Pkwiu { get; init; }
    public bool Annex15 { get; init; }
    public string? Description { get; init; }
    /// <summary>
    /// Non-nullable decimals here default to 0 when not initialized, so an omitted price or
    /// discount reads as zero.
    /// </summary>
    public decimal ListPrice { get; init; }
    public decimal DiscountPercent { get; init; }
    public string? PriceSource { get; init; }
    /// <summary>Skrócony opis źródła ceny widoczny jako podpis pod nazwą towaru.</summary>
    public string? PriceSourceText { get; init; }
    public decimal GrossPrice { get; init; }
    /// <summary>
    /// Starts as an empty string when omitted, so unlike the nullable codes above it does not begin
    /// as null.
    /// </summary>
    public string VatCode { get; init; } = "";
    public string? Unit { get; init; }
    public LineCurrencyDto? Currency { get; init; }
}
