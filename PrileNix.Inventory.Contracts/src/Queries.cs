using PrileNix.Contracts.Localization;

namespace PrileNix.Inventory.Contracts;

/// <summary>
/// Cross‑module read contract: a single (warehouse, product) on-hand snapshot.
/// </summary>
public sealed record StockSnapshot(
    Guid WarehouseId,
    Guid ProductId,
    decimal OnHand,
    decimal Reserved)
{
    /// <summary>
    /// Computed on each read from the two stored quantities and not clamped, so it is negative
    /// whenever Reserved exceeds OnHand; for example, OnHand 10 and Reserved 4 give 6, while OnHand
    /// 3 and Reserved 5 give -2. A copy made with a `with` expression that changes OnHand or
    /// Reserved reports a matching Available, because there is no separate stored value to keep in
    /// step.
    /// </summary>
    public decimal Available => OnHand - Reserved;
}

/// <summary>One row of a reservation snapshot — what downstream modules need to
/// show "this quantity is reserved against this product on this warehouse".</summary>
public sealed record StockReservationSnapshot(
    Guid ProductId,
    Guid WarehouseId,
    decimal Quantity,
    decimal OpenQuantity,
    ReservationStatus Status,
    DateTimeOffset? ExpiresAt);

/// <summary>
/// Title: StockReservationExpired
/// Description: Raised once a reservation crosses its <c>ExpiresAt</c>
///              boundary and its <c>OpenQuantity</c> is released back to
///              the available pool.
/// Category: Event
/// </summary>
public sealed record StockReservationExpiredEvent(
    string ReferenceType,
    Guid ReferenceId,
    Guid WarehouseId,
    Guid ProductId,
    decimal Quantity) : PrileNix.Contracts.Events.DomainEvent;

/// <summary>
/// Minimal issued-stock reference: the movement identifier and its number.
/// </summary>
public sealed record IssuedStock(System.Guid MovementId, string MovementNumber);

/// <summary>
/// Describes a warehouse as seen by other modules, with its code, name,
/// active flag and optional address lines.
/// </summary>
/// <param name="Id">Warehouse identifier.</param>
/// <param name="Code">Short code.</param>
/// <param name="Name">Human readable name.</param>
/// <param name="IsActive">False when the warehouse has been decommissioned.</param>
/// <param name="AddressLines">Optional multi‑line address; each string is one line.</param>
public sealed record WarehouseSnapshot(
    Guid Id,
    string Code,
    string Name,
    bool IsActive,
    IReadOnlyList<string>? AddressLines = null);

/// <summary>
/// Title: StockMinimum
/// Description: Per-(product, warehouse) low-stock threshold.
/// </summary>
public sealed record StockMinimum(
    Guid ProductId,
    Guid WarehouseId,
    decimal MinQuantity);
