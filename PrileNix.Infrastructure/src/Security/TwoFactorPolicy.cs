/*
 * Groups a two-factor mode, role set, per-method switches and remember-device days.
 */
using PrileNix.Contracts.Api;

namespace PrileNix.Infrastructure.Security;

public sealed record TwoFactorPolicy(
    TwoFactorMode Mode,
    IReadOnlySet<string> Roles,
    bool AllowApp,
    bool AllowEmail,
    bool AllowSms,
    int RememberDays)
{
    /// <summary>
    /// Rebuilt on every read in fixed order: AllowApp and AllowSms alone give [Authenticator, Sms].
    /// </summary>
    public IReadOnlyList<TwoFactorMethod> Allowed => new[]
    {
        (TwoFactorMethod.Authenticator, AllowApp),
        (TwoFactorMethod.Email, AllowEmail),
        (TwoFactorMethod.Sms, AllowSms),
    }.Where(m => m.Item2).Select(m => m.Item1).ToList();
}
