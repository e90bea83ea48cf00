using System.Collections.Generic;

namespace PrileNix.Sales.Contracts;

/// <summary>Zamówienie w postaci pozycji paragonu wraz z sumami netto, VAT i brutto.</summary>
public sealed record OrderSnapshotDto(
    string Number,
    IReadOnlyList<OrderSnapshotLine> Lines,
    decimal NetTotal,
    decimal VatTotal,
    decimal GrossTotal);
