namespace PrileNix.Infrastructure.Persistence;

/// <summary>
/// Company-wide order of the menu's expandable groups. <c>Position</c> is the
/// relative order among the groups that have a row.
/// </summary>
public sealed class MenuGroupOrderEntry
{
    /// <summary>
    /// Groups without a row have no stored position.
    /// </summary>
    public required string Key { get; set; }
    public int Position { get; set; }
}
