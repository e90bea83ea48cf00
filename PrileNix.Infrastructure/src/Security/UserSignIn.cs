using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Infrastructure.Logs;
using PrileNix.Infrastructure.Persistence;

namespace PrileNix.Infrastructure.Security;

/// <summary>
/// Signs a user in without a password, once a plugin has established who it is by another proof
/// (<paramref name="method"/>). The account's own rules still apply: an unknown or locked account
/// gets the same refusal as a wrong password at the login.
/// </summary>
public sealed class UserSignIn(UserManager<AppUser> users, TokenService tokens, ICurrentDatabase database,
    IHttpContextAccessor? accessor = null) : IUserSignIn
{
    public async Task<TokenResponse> SignInAsync(Guid userId, string method, CancellationToken cancellationToken = default)
    {
        var user = await users.FindByIdAsync(userId.ToString());
        if (user is null || await users.IsLockedOutAsync(user))
            throw new DomainException("invalid_credentials");

        if (accessor?.HttpContext is { } http)
            Audit.Write(http, "login", true, user.UserName, user.UserName!, database.Key, method);
        return await tokens.IssueAsync(user, await users.GetRolesAsync(user), cancellationToken);
    }
}

/// <summary>What a sign-in without a password needs to know of an account.</summary>
public sealed class UserSecurityInfo(CoreDbContext db) : IUserSecurityInfo
{
    public Task<bool> HasTwoFactorAsync(Guid userId, CancellationToken cancellationToken = default) =>
        db.Users.AsNoTracking().AnyAsync(u => u.Id == userId && u.TwoFactorEnabled, cancellationToken);
}
