/*
 * Immutable result that holds two read-only lists: the issued-stock corrections and the quantities
 * left unmatched.
 */
using System.Collections.Generic;

namespace PrileNix.Inventory.Contracts;

public sealed record IssueCorrectionResult(IReadOnlyList<IssuedStock> Corrections, IReadOnlyList<StockQuantity> Unmatched);
