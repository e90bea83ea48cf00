/*
 * Immutable records for a receipt correction result: the movement's id and number, plus a
 * read-only list of per-product line results.
 */
using System;
using System.Collections.Generic;

namespace PrileNix.Inventory.Contracts;

public sealed record ReceiptCorrectionResult(Guid MovementId, string MovementNumber, IReadOnlyList<ReceiptCorrectionLineResult> Lines);

/// <summary>
/// UnitPrice here is non-nullable, unlike the optional NewUnitPrice on the input line, so each
/// result line holds a price next to its ValueChange.
/// </summary>
public sealed record ReceiptCorrectionLineResult(Guid ProductId, decimal ReturnedQuantity, decimal UnitPrice, decimal ValueChange);
