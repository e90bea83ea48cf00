using Microsoft.AspNetCore.Identity;

namespace PrileNix.Infrastructure.Persistence;

/// <summary>
/// Guid keys, matching AppUser's IdentityUser&lt;Guid&gt;.
/// </summary>
public sealed class AppRole : IdentityRole<Guid>;

/// <summary>Permission key assigned to a role.</summary>
public sealed class RolePermission
{
    public Guid RoleId { get; set; }
    public required string Permission { get; set; }
}
