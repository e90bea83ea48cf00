using System.Security.Claims;

namespace PrileNix.Infrastructure.Security;

/// <summary>
/// The claim types the authentication infrastructure adds to the standard identity,
/// defined once so every reader agrees on the names.
/// </summary>
public static class UserClaims
{
    /// <summary>
    /// Present while the account still carries its factory password and must change it first.
    /// </summary>
    public const string MustChangePassword = "tfc.must_change_password";
}
