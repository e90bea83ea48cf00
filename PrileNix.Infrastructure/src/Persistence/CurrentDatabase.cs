using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using PrileNix.Contracts.Server;

namespace PrileNix.Infrastructure.Persistence;

/// <summary>
/// The database selected at login: bound onto the session token as a claim,
/// so every request resolves it the same way, from the authenticated user.
/// <see cref="DatabaseScope"/> wins where one has been opened; then the
/// token's claim; then the default database.
/// </summary>
public sealed class CurrentDatabase(DatabaseCatalog catalog, IHttpContextAccessor accessor = null) : ICurrentDatabase
{
    public const string Claim = "db";

    /// <summary>
    /// Authenticated users only; an anonymous user's claim is ignored.
    /// </summary>
    public string Key => DatabaseScope.Current ?? OfUser(accessor?.HttpContext?.User) ?? catalog.Default.Key;
    public bool IsTest => Definition.IsTest;
    public string TestEmail => Definition.TestEmail;
    /// <summary>
    /// Throws when the claim names a key that is not in the catalog, for example after a Remove.
    /// </summary>
    public DatabaseDefinition Definition => catalog.Get(Key);

    private static string OfUser(ClaimsPrincipal user) =>
        user is { Identity.IsAuthenticated: true } ? user.FindFirst(Claim)?.Value : null;
}
