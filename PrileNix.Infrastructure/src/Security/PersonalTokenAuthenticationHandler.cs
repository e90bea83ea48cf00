using System.Linq;
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Server;
using PrileNix.Infrastructure.Persistence;

namespace PrileNix.Infrastructure.Security;

/// <summary>A personal, user bound, API token (tfc_…). It authenticates the user but carries no device, so
/// it is accepted only on the few machine paths of <see cref="PersonalTokenRules" />.</summary>
public sealed class PersonalTokenAuthenticationHandler(
    IOptionsMonitor<AuthenticationSchemeOptions> options,
    ILoggerFactory logger,
    UrlEncoder encoder,
    PersonalTokenService tokens,
    UserManager<AppUser> users,
    DatabaseCatalog databases)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string SchemeName = "PersonalToken";
    private PersonalTokenService tokens = tokens;
    private UserManager<AppUser> users = users;
    private DatabaseCatalog databases = databases;

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // Only a "Bearer tfc_" header is claimed here; any other header gets NoResult, so the
        // other schemes can still try it.
        var token = TokenOf(Request.Headers.Authorization.ToString());
        if (token is null)
            return AuthenticateResult.NoResult();

        var path = Request.Path.Value ?? "";
        // The path is checked before any lookup, so a tfc_ token sent to any other path fails
        // without touching a database. The match is a case-insensitive prefix.
        if (!PersonalTokenRules.AllowedPaths.Any(p => path.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
            return AuthenticateResult.Fail("A personal token is not valid here.");

        // In the cloud a request has no database of its own, so the token names it. The database is entered
        // for the validation too, since that is what reads the token.
        var database = this.databases.Find(PersonalTokenService.DatabaseOf(token) ?? this.databases.Default.Key);
        // An unknown database gets the same answer as a bad token, so the reply does not tell
        // which part was wrong.
        if (database is null)
            return AuthenticateResult.Fail("Invalid personal token.");

        using var _ = DatabaseScope.Enter(database.Key);
        var userId = await this.tokens.ValidateAsync(token, Context.RequestAborted);
        if (userId is not { } id)
            return AuthenticateResult.Fail("Invalid personal token.");

        var user = await this.users.FindByIdAsync(id.ToString());
        // A valid token of a locked-out user is refused.
        if (user is null || await this.users.IsLockedOutAsync(user))
            return AuthenticateResult.Fail("Invalid personal token.");

        // No display_name claim is added, so CurrentUser falls back to the user name.
        var claims = new List<Claim>
        {
            new(TokenService.SubjectClaim, user.Id.ToString()),
            new(TokenService.NameClaim, user.UserName ?? ""),
            new("db", database.Key),
        };
        // Roles are read on every request, so a role change applies from the next call on.
        claims.AddRange((await this.users.GetRolesAsync(user)).Select(r => new Claim(TokenService.RoleClaim, r)));

        var identity = new ClaimsIdentity(claims, SchemeName, TokenService.NameClaim, TokenService.RoleClaim);
        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName));
    }

    /// <summary>The token of a "Bearer tfc_…" form, or no result at all. A Bearer holding a job token is the
    /// job scheme's, and a user access token carries no tfc_ prefix.</summary>
    public static string? TokenOf(string? authorization)
        => authorization is not null && authorization.StartsWith("Bearer tfc_", StringComparison.Ordinal)
            ? authorization["Bearer ".Length..].Trim()
            : null;
}
