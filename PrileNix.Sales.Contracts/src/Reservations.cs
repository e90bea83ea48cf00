namespace PrileNix.Sales.Contracts;

/// <summary>The form defaults.</summary>
public sealed record ReservationDefaultsDto(
    bool Reserve, ReservationMode Mode, DateOnly Until, int Days, bool WorkingDays);

/// <summary>What confirming needs from the client.</summary>
public sealed class ConfirmSalesOrderRequest
{
    public ReservationMode? Mode { get; set; }
    public DateOnly? Until { get; set; }
}

/// <summary>Extend a reservation.</summary>
public sealed class ExtendReservationRequest
{
    public DateOnly? Until { get; set; }
}

/// <summary>Manual release of selected lines.</summary>
public sealed class ReleaseReservationRequest
{
    /// <summary>
    /// A missing property leaves this null, while an empty JSON array gives an empty list, so the
    /// two arrive distinct.
    /// </summary>
    public List<Guid>? ProductIds { get; set; }
}

/// <summary>A line that could not be reserved.</summary>
public sealed record ReservationShortageDto(
    Guid ProductId, string? ProductCode, string? ProductName,
    decimal ToReserve, decimal Reserved)
{
    /// <summary>
    /// Not clamped, so it turns negative if Reserved exceeds ToReserve. Example: ToReserve 10 and
    /// Reserved 7 give Missing 3.
    /// </summary>
    public decimal Missing => ToReserve - Reserved;
}

/// <summary>Reservation state of an order.</summary>
public sealed record OrderReservationDto(
    ReservationMode Mode,
    DateOnly? Until,
    OrderReservationState State,
    IReadOnlyList<ReservationShortageDto> Shortages);
