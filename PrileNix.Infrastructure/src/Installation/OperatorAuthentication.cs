using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using PrileNix.Infrastructure.Security;

namespace PrileNix.Infrastructure.Installation;

/// <summary>The names of the authentication of the operator of an installation of PRILENIX:
/// its own scheme, its own claims and its own audience.</summary>
public static class OperatorAuthentication
{
    public const string Scheme = "Operator";

    /// <summary>The authorization policy of a signed-in operator, named like the scheme.</summary>
    public const string Policy = Scheme;

    /// <summary>The marker of an operator token.</summary>
    public const string OperatorClaim = "op";

    public const string StampClaim = "op_stamp";

    /// <summary>
    /// The operator audience differs from jwt.Audience: "crm" gives "crm.operator".
    /// </summary>
    public static string Audience(JwtOptions jwt) => jwt.Audience + ".operator";
}
