namespace PrileNix.Infrastructure.Persistence;

/// <summary>
/// A named page of the operator's workspace. The layout is the block list,
/// stored whole whatever its shape.
/// </summary>
public sealed class DashboardEntry
{
    public Guid Id { get; set; } = Guid.CreateVersion7();
    public required string Name { get; set; }
    /// <summary>
    /// Groups lists the groups that may open the dashboard; ForEveryone is a separate flag.
    /// </summary>
    public bool ForEveryone { get; set; }
    public int Order { get; set; }
    public required string Layout { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public Guid? UpdatedBy { get; set; }
    /// <summary>
    /// Starts as an empty list, so groups can be added without a null check.
    /// </summary>
    public List<DashboardGroupEntry> Groups { get; set; } = new();
}

/// <summary>
/// A group that may open a dashboard.
/// </summary>
public sealed class DashboardGroupEntry
{
    public Guid DashboardId { get; set; }
    public Guid GroupId { get; set; }
}
