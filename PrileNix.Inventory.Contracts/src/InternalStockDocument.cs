/*
 * Immutable records that carry a stock document: one warehouse, one movement type, its product
 * lines, and an optional reason code, note and reference.
 */
using System;
using System.Collections.Generic;

namespace PrileNix.Inventory.Contracts;

/// <summary>
/// If omitted, UnitPrice defaults to null and Incoming defaults to false.
/// </summary>
public sealed record InternalStockLine(Guid ProductId, decimal Quantity, decimal? UnitPrice = null, bool Incoming = false);

public sealed record InternalStockDocument(
    StockMovementType Type,
    Guid WarehouseId,
    IReadOnlyList<InternalStockLine> Lines,
    string? ReasonCode = null,
    string? Note = null,
    StockReference? Reference = null);
