/*
 * Immutable line that gives a product's returned quantity, plus an optional new unit price that
 * defaults to null.
 */
using System;

namespace PrileNix.Inventory.Contracts;

public sealed record ReceiptCorrectionLine(Guid ProductId, decimal ReturnedQuantity, decimal? NewUnitPrice = null);
