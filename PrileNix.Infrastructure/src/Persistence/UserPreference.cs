namespace PrileNix.Infrastructure.Persistence;

/// <summary>
/// ExpiresAt and RevokedAt are kept apart, so a token can end either by time or by revocation.
/// </summary>
public sealed class RefreshToken
{
    public Guid Id { get; set; } = Guid.CreateVersion7();
    public Guid UserId { get; set; }
    public required string TokenHash { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    public DateTimeOffset? RevokedAt { get; set; }
}

/// <summary>
/// How a grid looks: which fields it has, their order, width, sort and filters.
/// </summary>
public sealed class ListLayoutEntry
{
    public Guid Id { get; set; } = Guid.CreateVersion7();
    public required string ListKey { get; set; }

    /// <summary>Null for the company layout.</summary>
    public Guid? UserId { get; set; }
    /// <summary>
    /// The whole layout as one string; fields, order, widths, sort and filters travel together.
    /// </summary>
    public required string Layout { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public Guid? UpdatedBy { get; set; }
}

/// <summary>
/// A named filter set over a list's columns (branch = head office, say), kept
/// apart from the layout. A user's own set (<see cref="UserId"/>) is theirs; one
/// with no user is a company set, available to every operator.
/// </summary>
public sealed class ListFilterSetEntry
{
    public Guid Id { get; set; } = Guid.CreateVersion7();
    public required string ListKey { get; set; }
    public Guid? UserId { get; set; }
    public required string Name { get; set; }
    /// <summary>The set itself, as JSON.</summary>
    public required string Values { get; set; }
    /// <summary>Offered to every operator as the default for this list.</summary>
    public bool IsCompanyDefault { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public Guid? UpdatedBy { get; set; }
}

/// <summary>
/// Which set a user opens a list with. No row means the company default applies.
/// </summary>
public sealed class ListFilterDefaultEntry
{
    public required string ListKey { get; set; }
    public Guid UserId { get; set; }
    /// <summary>The chosen set.</summary>
    public Guid SetId { get; set; }
}
