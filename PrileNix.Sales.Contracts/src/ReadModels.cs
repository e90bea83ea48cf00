/*
 * Positional records carry read-only views of sales orders, document headers, buyer documents and
 * VAT breakdown lines, and compare by value.
 */
using System;
using PrileNix.Contracts;

namespace PrileNix.Sales.Contracts;

/// <summary>Immutable view of a sales order.</summary>
public sealed record SalesOrderSnapshot(
    Guid Id,
    string Number,
    Guid CustomerId,
    string CustomerName,
    string? CustomerTaxId,
    SalesOrderStatus Status,
    decimal GrossTotal,
    Guid? PointOfSaleId)
{
    /// <summary>
    /// Currency sits outside the positional constructor, so callers set it only through an object
    /// initializer; if they skip that it stays null. It still counts in the record's value
    /// equality.
    /// </summary>
    public string Currency { get; init; }
}

/// <summary>Header shared by invoices / corrections.</summary>
public sealed record SalesDocumentHeader(
    Guid Id,
    string Number,
    SalesDocumentType Type,
    DateTimeOffset IssuedAt,
    bool OutsideKsef = false);

/// <summary>View of a buyer document.</summary>
public sealed record BuyerDocumentDto(
    Guid Id,
    string Number,
    SalesDocumentType Type,
    DateTimeOffset IssuedAt,
    decimal GrossTotal,
    DateOnly? DueDate,
    string? KsefNumber,
    string? CustomerOrderNumber,
    Guid? OrderId);

/// <summary>VAT breakdown line.</summary>
public sealed record SalesVatLine(string VatCode, decimal VatRate, decimal Net, decimal Vat, string? Gtu = null);
