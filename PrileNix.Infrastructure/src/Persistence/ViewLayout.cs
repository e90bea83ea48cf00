namespace PrileNix.Infrastructure.Persistence;

/// <summary>
/// A form's layout, scoped to a user, a group or the whole company.
/// <para>
/// Exactly one of <see cref="UserId"/> / <see cref="GroupId"/> is set, except
/// for the company layout where both are null.
/// </para>
/// </summary>
public sealed class ViewLayoutEntry
{
    public Guid Id { get; set; } = Guid.CreateVersion7();
    public required string FormKey { get; set; }
    /// <summary>
    /// Both null is the company layout; a user or group layout sets exactly one.
    /// </summary>
    public Guid? GroupId { get; set; }
    public Guid? UserId { get; set; }
    public required string Layout { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public Guid? UpdatedBy { get; set; }
}

/// <summary>
/// A small named value that is not a layout, e.g. the theme an operator chose.
/// </summary>
public sealed class UiStateEntry
{
    public Guid Id { get; set; } = Guid.CreateVersion7();
    /// <summary>
    /// Null gives a value not tied to a user.
    /// </summary>
    public Guid? UserId { get; set; }
    public required string Key { get; set; }
    public required string Value { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
