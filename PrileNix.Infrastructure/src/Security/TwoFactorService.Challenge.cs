using Microsoft.AspNetCore.Identity;
using PrileNix.Contracts.Api;
using PrileNix.Infrastructure.Persistence;

namespace PrileNix.Infrastructure.Security;

/// <summary>The second step of the sign-in: the challenge after the password, its code and the setup a required user still owes.</summary>
public sealed partial class TwoFactorService
{
    /// <summary>
    /// Null when the password is enough: no method and none required, or a remembered device.
    /// Otherwise the challenge; <c>Setup</c> when the user is required but has no method yet.
    /// </summary>
    public async Task<TwoFactorChallengeDto?> BeginAsync(AppUser user, string? deviceToken, CancellationToken cancellationToken)
    {
        var policy = await PolicyAsync(cancellationToken);
        var methods = await MethodsOfAsync(user);
        var setup = methods.Count == 0;

        if (setup ? !await IsRequiredAsync(user, policy) : await IsTrustedAsync(user, deviceToken, cancellationToken))
        {
            return null;
        }

        return new TwoFactorChallengeDto(Ticket(user), setup, methods, policy.Allowed, EmailHint(user.Email), policy.RememberDays)
        {
            PhoneHint = PhoneHint(user),
        };
    }

    /// <summary>Required by policy or by an administrator, but no method set up yet.</summary>
    public async Task<bool> NeedsSetupAsync(AppUser user)
        => (await MethodsOfAsync(user)).Count == 0 && await IsRequiredAsync(user, await PolicyAsync(CancellationToken.None));

    /// <summary>Checks a sign-in code of one of the user's methods, or a recovery code (used up by this).</summary>
    public async Task<bool> VerifyAsync(AppUser user, TwoFactorMethod method, string? code)
    {
        // Spaces and dashes are dropped, as in EnableAsync; a recovery code keeps its dash ("XXXXX-XXXXX").
        var normalized = new string((code ?? "").Where(c => !char.IsWhiteSpace(c) && (c != '-' || method == TwoFactorMethod.Recovery)).ToArray());

        var verified = normalized.Length > 0 && (method == TwoFactorMethod.Recovery
            ? user.TwoFactorEnabled && (await users.RedeemTwoFactorRecoveryCodeAsync(user, normalized)).Succeeded
            : (await MethodsOfAsync(user)).Contains(method) && await users.VerifyTwoFactorTokenAsync(user, method switch
            {
                TwoFactorMethod.Authenticator => TokenOptions.DefaultAuthenticatorProvider,
                TwoFactorMethod.Email            => TokenOptions.DefaultEmailProvider,
                _                                => TokenOptions.DefaultPhoneProvider,
            }, normalized));

        // Each wrong code counts toward lockout.
        if (!verified)
        {
            await users.AccessFailedAsync(user);
        }

        return verified;
    }
}
