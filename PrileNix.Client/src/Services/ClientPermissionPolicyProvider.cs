using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Options;

namespace PrileNix.Client.Services;

/// <summary>
/// Builds the wasm side permission policies on demand, so any UI check that
/// names a "Permission:" policy has a matching policy without
/// pre-registering the catalogue of screens here.
/// </summary>
public sealed class ClientPermissionPolicyProvider(IOptions<AuthorizationOptions> options)
    : DefaultAuthorizationPolicyProvider(options)
{
    private const string PolicyPrefix = "Permission:";

    public override async Task<AuthorizationPolicy?> GetPolicyAsync(string policyName)
    {
        // The comparison is ordinal and case-sensitive: "permission:X" falls through to the
        // defaults, while "Permission:X" requires the claim value "X".
        if (policyName.StartsWith(PolicyPrefix, StringComparison.Ordinal))
        {
            // A new policy is built on every call; nothing is cached.
            return new AuthorizationPolicyBuilder()
                .RequireClaim("permission", policyName[PolicyPrefix.Length..])
                .Build();
        }
        return await base.GetPolicyAsync(policyName);
    }
}
