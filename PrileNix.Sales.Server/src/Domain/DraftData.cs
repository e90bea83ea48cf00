/*
 * Carry the header fields and per-line values that SalesDocumentDraft.Update copies onto a draft,
 * replacing its header and rebuilding every line from these records.
 */
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Server.Domain;

/// <summary>Pola nagłówka draftu przekazywane do <see cref="SalesDocumentDraft.Update"/>.</summary>
public sealed record DraftHeader(
    Guid? CustomerId,
    string? CustomerName,
    Guid? PointOfSaleId,
    Guid? WarehouseId,
    string? PaymentMethod,
    DateOnly? IssueDate,
    DateOnly? DueDate = null,
    string? CustomerOrderNumber = null,
    decimal? DiscountPercent = null,
    PriceBasis? PriceBasis = null,
    string? Notes = null)
{
    /// <summary>
    /// These init-only properties sit outside the positional constructor, so callers set them with
    /// an object initializer; any left unset stays null, and Update then clears the draft's stored
    /// value.
    /// </summary>
    public DateOnly? SoldOn { get; init; }

    public DateOnly? PeriodFrom { get; init; }

    public DateOnly? PeriodTo { get; init; }

    /// <summary>
    /// Update copies this onto the draft as given, without checking it or pairing it with
    /// ExchangeRate.
    /// </summary>
    public string? Currency { get; init; }

    public decimal? ExchangeRate { get; init; }
}

/// <summary>Dane pozycji draftu.</summary>
public sealed record DraftLineData(
    Guid ProductId,
    decimal Quantity,
    decimal NetPrice,
    decimal VatRate,
    string CustomFields,
    string? Name = null,
    string? Description = null,
    decimal? ListPrice = null,
    decimal? DiscountPercent = null,
    string? VatCode = null);
