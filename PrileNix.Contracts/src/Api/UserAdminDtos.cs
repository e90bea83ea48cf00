/*
 * Shapes for user and group administration: a user list record, create and update requests, a
 * password request, and a group record with its save request.
 */
namespace PrileNix.Contracts.Api;

/// <summary>A user as the administrator's list shows it.</summary>
public sealed record UserAdminDto(
    Guid Id,
    string UserName,
    string? Email,
    IReadOnlyList<string> Roles,
    IReadOnlyList<Guid> GroupIds,
    bool Locked)
{
    /// <summary>
    /// Init-only members beyond the positional ones, set with an object initializer when needed.
    /// </summary>
    public string? FirstName { get; init; }
    public string? LastName { get; init; }
    public string? Phone { get; init; }
    public bool PhoneConfirmed { get; init; }
    public string? PendingPhone { get; init; }
    public bool TwoFactorEnabled { get; init; }
    public bool TwoFactorRequired { get; init; }
    public bool TwoFactorRequiredByPolicy { get; init; }
    public bool SmsTwoFactor { get; init; }
}

public sealed class CreateUserRequest
{
    public string? UserName { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public bool PhoneConfirmed { get; set; }
    public string? Password { get; set; }
    /// <summary>
    /// Lists start empty rather than null, so a request made without them carries no roles or
    /// groups.
    /// </summary>
    public List<string> Roles { get; set; } = [];
    public List<Guid> GroupIds { get; set; } = [];
}

/// <summary>
/// Unlike the create request it carries no user name or password, and it adds Locked.
/// </summary>
public sealed class UpdateUserRequest
{
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public bool PhoneConfirmed { get; set; }
    public bool Locked { get; set; }
    public List<string> Roles { get; set; } = [];
    public List<Guid> GroupIds { get; set; } = [];
}

public sealed record SetPasswordRequest(string? Password);

public sealed record UserGroupDto(Guid Id, string Name, string? Description, int Priority, IReadOnlyList<Guid> MemberIds);

public sealed class SaveUserGroupRequest
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public int Priority { get; set; }
    public List<Guid> MemberIds { get; set; } = [];
}
