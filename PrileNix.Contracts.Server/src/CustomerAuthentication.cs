using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace PrileNix.Contracts.Server;

/// <summary>The customer authentication scheme, its policy and its claims, and the helpers that read them from a principal.</summary>
public static class CustomerAuthentication
{
    /// <summary>
    /// CustomerId and AccountId also compare this name with each identity's AuthenticationType. A
    /// principal from another scheme carrying the same claim names therefore yields null.
    /// </summary>
    public const string Scheme = "Customer";

    /// <summary>The authorization policy a customer endpoint requires.</summary>
    public const string Policy = "customer";

    /// <summary>The signed-in account's id.</summary>
    public const string AccountClaim = "account";

    /// <summary>The signed-in customer's id.</summary>
    public const string CustomerClaim = "customer";

    /// <summary>The signed-in address.</summary>
    public const string EmailClaim = "email";

    /// <summary>The account's security stamp when the cookie was signed.</summary>
    public const string StampClaim = "stamp";

    /// <summary>Requires the customer policy.</summary>
    public static TBuilder RequireCustomer<TBuilder>(this TBuilder builder) where TBuilder : IEndpointConventionBuilder =>
        builder.RequireAuthorization(CustomerAuthentication.Policy);

    /// <summary>The signed-in customer's id — null when the principal has no identity of the scheme or no valid customer claim.</summary>
    public static Guid? CustomerId(this ClaimsPrincipal principal) =>
        principal.Identities.Any(static i => i.AuthenticationType == Scheme)
            && Guid.TryParse(principal.FindFirstValue(CustomerClaim), out var id) ? id : null;

    /// <summary>The signed-in account's id — null when the principal has no identity of the scheme or no valid account claim.</summary>
    public static Guid? AccountId(this ClaimsPrincipal principal) =>
        principal.Identities.Any(static i => i.AuthenticationType == Scheme)
            && Guid.TryParse(principal.FindFirstValue(AccountClaim), out var id) ? id : null;

    /// <summary>The principal authenticated by the customer scheme when it names a customer; otherwise null.</summary>
    public static async Task<ClaimsPrincipal?> TryAuthenticateCustomerAsync(this HttpContext http)
    {
        // Authenticates against this scheme explicitly, so the result does not depend on the
        // default scheme or on the endpoint requiring the policy.
        var result = await http.AuthenticateAsync(Scheme);

        // A ticket that authenticates but has no parseable customer claim counts as no customer.
        return result.Succeeded && result.Principal.CustomerId() is not null ? result.Principal : null;
    }

    /// <summary>The signed-in address.</summary>
    public static string? CustomerEmail(this ClaimsPrincipal principal) =>
        principal.FindFirstValue(EmailClaim);
}
