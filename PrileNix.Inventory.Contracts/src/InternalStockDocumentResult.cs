/*
 * Immutable record that pairs a stock document's Guid identifier with its string number.
 */
using System;

namespace PrileNix.Inventory.Contracts;

public sealed record InternalStockDocumentResult(Guid Id, string Number);
