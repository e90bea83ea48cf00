namespace PrileNix.Infrastructure.Persistence;

/// <summary>
/// A named set of users; <see cref="Priority"/> orders the groups.
/// </summary>
public sealed class UserGroup
{
    public Guid Id { get; set; } = Guid.CreateVersion7();
    public required string Name { get; set; }
    public string? Description { get; set; }
    public int Priority { get; set; }
}

public sealed class UserGroupMember
{
    /// <summary>
    /// One row per group and user pair; a user may belong to several groups.
    /// </summary>
    public Guid GroupId { get; set; }
    public Guid UserId { get; set; }
}
