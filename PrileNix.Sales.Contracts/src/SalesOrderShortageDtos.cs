namespace PrileNix.Sales.Contracts;

/// <summary>Skutek obsługi braku na linii zamówienia.</summary>
public sealed record OrderLineShortageDto(string ReasonCode, string Reason, string? Note, string? UserName, DateTimeOffset At);

/// <summary>Żądania zamknięcia zamówienia lub linii z brakiem.</summary>
public sealed class CloseShortLineRequest
{
    public Guid ProductId { get; set; }
    /// <summary>
    /// Non-null only by annotation; stays null until assigned.
    /// </summary>
    public string ReasonCode { get; set; } = default!;
    public string? Note { get; set; }
}
public sealed class CloseOrderShortRequest
{
    public string ReasonCode { get; set; } = default!;
    public string? Note { get; set; }
    /// <summary>
    /// Starts as an empty list, not null, when no lines are given.
    /// </summary>
    public List<CloseShortLineRequest> Lines { get; set; } = new();
}

/// <summary>A reason for closing an order short, in the order the lists show it.</summary>
public sealed record ShortageReasonDto(string Code, string Name, bool IsActive, int Order);

/// <summary>Creates a reason or updates the one with this code. New reasons default to active.</summary>
public sealed class SaveShortageReasonRequest
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsActive { get; set; } = true;
    public int Order { get; set; }
}
