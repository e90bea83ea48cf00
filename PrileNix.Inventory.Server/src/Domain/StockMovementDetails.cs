using PrileNix.Domain;

namespace PrileNix.Inventory.Server.Domain;

/// <summary>The movement fields an internal movement can carry: reason, cost center, employee, sales order, both protocol texts.</summary>
public sealed record InternalDetails(
    string? ReasonCode,
    Guid? CostCenterId,
    string? CostCenterName,
    Guid? EmployeeId,
    string? EmployeeName,
    Guid? OrderId,
    string? OrderNumber,
    string? ProtocolDescription,
    string? ProtocolPersons);

/// <summary>
/// Photo link for a movement. <paramref name="at"/> is the creation instant,
/// captured before validation so the saved row matches it.
/// </summary>
public sealed class MovementPhoto : Entity
{
    private MovementPhoto() { }

    /// <summary>
    /// The strings are stored as given, unchecked. CreatedAt comes from the caller instead of the
    /// clock, so it equals the instant that was validated.
    /// </summary>
    internal MovementPhoto(
        Guid movementId, string large, string medium, string small, DateTimeOffset at)
    {
        MovementId = movementId;
        Large = large;
        Medium = medium;
        Small = small;
        CreatedAt = at;
    }

    public Guid MovementId { get; private set; }

    public string Large { get; private set; } = "";

    public string Medium { get; private set; } = "";

    public string Small { get; private set; } = "";

    public DateTimeOffset CreatedAt { get; private set; }
}
