using System.Collections.Concurrent;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using PrileNix.Contracts.Security;
using PrileNix.Contracts.Server;
using PrileNix.Infrastructure.Persistence;

namespace PrileNix.Infrastructure.Security;

/// <summary>The static list of grantable permissions.</summary>
public sealed class PermissionCatalog
{
    /// <summary>
    /// Duplicate names keep the first definition seen. The list is sorted by group and then by
    /// name, and lookups in Names are case-sensitive.
    /// </summary>
    public PermissionCatalog(IEnumerable<PermissionDefinition> definitions)
    {
        All = definitions
            .DistinctBy(d => d.Name)
            .OrderBy(d => d.GroupKey).ThenBy(d => d.Name)
            .ToList();
        Names = All.Select(d => d.Name).ToHashSet(StringComparer.Ordinal);
    }

    public IReadOnlyList<PermissionDefinition> All { get; }
    public IReadOnlySet<string> Names { get; }
}

/// <summary>
/// Resolves what a set of role names grants. The mapping is edited at runtime, so it is
/// cached briefly per role rather than read on every request.
/// </summary>
public sealed class PermissionService
{
    private static readonly TimeSpan CacheTime = TimeSpan.FromMinutes(5);

    private CoreDbContext db;
    private PermissionCatalog catalog;
    private IMemoryCache cache;

    public PermissionService(CoreDbContext db, PermissionCatalog catalog, IMemoryCache cache)
    {
        this.db = db; this.catalog = catalog; this.cache = cache;
    }

    /// <summary>The union of permissions granted by the given roles.</summary>
    public async Task<IReadOnlySet<string>> GetForRolesAsync(IEnumerable<string> roleNames, CancellationToken cancellationToken = default)
    {
        var result = new HashSet<string>(StringComparer.Ordinal);
        // Role names are deduplicated ignoring case, so "Clerk" and "clerk" are resolved once. The
        // cache key folds case the same way.
        foreach (var roleName in roleNames.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // The administrator is everything by definition; nobody can strip that role of a
            // permission, so it is not worth storing a row per permission for it.
            if (string.Equals(roleName, "Administrator", StringComparison.OrdinalIgnoreCase))
                return catalog.Names;

            // One entry per role is kept for five minutes. An edit shows up at once only if
            // Invalidate is called; otherwise it shows up when the entry expires. A role with no
            // rows, or an unknown role, caches an empty list too.
            var list = await cache.GetOrCreateAsync(CacheKey(roleName), async entry =>
            {
                entry.AbsoluteExpirationRelativeToNow = CacheTime;
                var normalized = roleName.ToUpperInvariant();
                return await db.RolePermissions
                    .Where(rp => db.Roles.Any(r => r.Id == rp.RoleId && r.NormalizedName == normalized))
                    .Select(rp => rp.Permission)
                    .ToListAsync(cancellationToken);
            });
            // Stored permissions that are not in the catalog grant nothing.
            result.UnionWith(list!.Where(catalog.Names.Contains));
        }
        return result;
    }

    /// <summary>
    /// Any casing of the role name removes the same entry.
    /// </summary>
    public void Invalidate(string roleName) => cache.Remove(CacheKey(roleName));

    private static string CacheKey(string roleName) => "role-permissions:" + roleName.ToUpperInvariant();
}

/// <summary>A single named permission as an authorization requirement.</summary>
public sealed record PermissionRequirement(string Permission) : IAuthorizationRequirement;


/// <summary>Builds a policy for any name of the form <c>Permission:&lt;name&gt;</c>.</summary>
public sealed class PermissionPolicyProvider(IOptions<AuthorizationOptions> options)
    : DefaultAuthorizationPolicyProvider(options)
{
    public override async Task<AuthorizationPolicy?> GetPolicyAsync(string policyName)
    {
        // The prefix is case-sensitive. Other names go to the default provider. For example,
        // "Permission:Refunds.View" requires "Refunds.View".
        if (!policyName.StartsWith("Permission:", StringComparison.Ordinal))
            return await base.GetPolicyAsync(policyName);

        return new AuthorizationPolicyBuilder()
            .RequireAuthenticatedUser()
            .AddRequirements(new PermissionRequirement(policyName["Permission:".Length..]))
            .Build();
    }
}

public sealed class PermissionAuthorizationHandler(PermissionService permissions)
    : AuthorizationHandler<PermissionRequirement>
{
    protected override async Task HandleRequirementAsync(
        AuthorizationHandlerContext context, PermissionRequirement requirement)
    {
        // This leaves the requirement unmet without calling Fail, so other handlers can still
        // succeed.
        if (context.User.Identity?.IsAuthenticated != true) return;

        var roles = context.User.FindAll("role").Select(c => c.Value);
        var granted = await permissions.GetForRolesAsync(roles);
        if (granted.Contains(requirement.Permission))
            context.Succeed(requirement);
    }
}

/// <summary>
/// Adds the caller's <c>permission</c> claims.
///
/// Kept out of the JWT on purpose: permissions are edited without anyone logging out, so
/// stamping them into a token would mean a stale grant for up to the token lifetime after
/// it is taken away. They are resolved from the cached mapping instead.
/// </summary>
public sealed class PermissionClaimsTransformation(PermissionService permissions, DatabaseCatalog databases)
    : IClaimsTransformation
{
    private const string Marker = "permissions_resolved";

    public async Task<ClaimsPrincipal> TransformAsync(ClaimsPrincipal principal)
    {
        // ASP.NET Core can run a transformation more than once per request. The marker makes later
        // runs return the principal unchanged.
        if (principal.Identity?.IsAuthenticated != true || principal.HasClaim(c => c.Type == Marker))
            return principal;

        // Roles are per-database, so resolve against the database the caller is in.
        var key = principal.FindFirst("db")?.Value ?? databases.Default.Key;
        // An unknown database gets no marker, so the check runs again on every call.
        if (databases.Find(key) is null) return principal;

        using var _ = DatabaseScope.Enter(key);
        var roles = principal.FindAll("role").Select(c => c.Value).ToList();
        // The marker is added even when there are no roles, so such callers are not resolved
        // again.
        var identity = new ClaimsIdentity();
        identity.AddClaim(new Claim(Marker, "1"));
        if (roles.Count > 0)
        {
            foreach (var permission in await permissions.GetForRolesAsync(roles))
                identity.AddClaim(new Claim("permission", permission));
        }

        // The incoming principal is cloned rather than changed, and the permissions go on a
        // separate identity.
        var result = principal.Clone();
        result.AddIdentity(identity);
        return result;
    }
}
