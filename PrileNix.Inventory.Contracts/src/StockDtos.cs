using System;
using System.Collections.Generic;
using PrileNix.Contracts;

namespace PrileNix.Inventory.Contracts;

public sealed record StockLevelDto(
    Guid WarehouseId,
    string WarehouseCode,
    Guid ProductId,
    string ProductCode,
    string ProductName,
    string UnitCode,
    decimal OnHand,
    decimal Reserved,
    decimal Available);

/// <summary>
/// Init-only members left unset default to false or null, so a document mapped without them reads
/// as automatic, uncorrected and not internal.
/// </summary>
public sealed record StockMovementDto(
    Guid Id,
    string Number,
    StockMovementType Type,
    StockMovementStatus Status,
    Guid? SourceWarehouseId,
    string? SourceWarehouseCode,
    Guid? TargetWarehouseId,
    string? TargetWarehouseCode,
    DateTimeOffset CreatedAt,
    DateTimeOffset? PostedAt,
    string Note,
    IReadOnlyList<StockMovementLineDto> Lines)
{
    /// <summary>Document built manually (not auto — sales/purchase/adjustment).</summary>
    public bool IsManual { get; init; }

    /// <summary>Another document (correction) references this one.</summary>
    public bool HasCorrections { get; init; }

    /// <summary>Corrected for the original — link to it + icon replace correction.</summary>
    public Guid? CorrectedMovementId { get; init; }

    /// <summary>
    /// Nullable like CorrectedMovementId; filled only on a correction document.
    /// </summary>
    public string? CorrectedNumber { get; init; }

    /// <summary>Internal movement (prices + consignment/trust block).</summary>
    public InternalDocumentDetailsDto? Internal { get; init; }
}

/// <summary>
/// Incoming defaults to false when unset. Following the formula below, Quantity 3 at UnitPrice 10
/// gives ValueChange +30 if Incoming and −30 otherwise.
/// </summary>
public sealed record StockMovementLineDto(
    Guid ProductId,
    string ProductCode,
    string ProductName,
    decimal Quantity)
{
    /// <summary>Line number (position in the document).</summary>
    public int No { get; init; }

    /// <summary>Incoming (+) / outgoing (−) — only for an internal document.</summary>
    public bool Incoming { get; init; }

    /// <summary>Unit price of the item (empty on old documents).</summary>
    public decimal? UnitPrice { get; init; }

    /// <summary>Warehouse value change (+/−) = Quantity × UnitPrice · Incoming.
    /// Income/expense from sales
    /// units are calculated according to actual cost. Empty on old documents.</summary>
    public decimal? ValueChange { get; init; }
}
