/*
 * Holds one remembered device of a user, found by a hashed token, with creation, last-use and
 * expiry times.
 */
namespace PrileNix.Infrastructure.Security;

public sealed class TrustedDevice
{
    /// <summary>
    /// Version 7 GUIDs sort by creation time.
    /// </summary>
    public Guid Id { get; set; } = Guid.CreateVersion7();
    public Guid UserId { get; set; }
    public required string TokenHash { get; set; }
    public string Name { get; set; } = "";
    public string? Stamp { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? LastUsedAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
}
