using System.Globalization;

using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

using PrileNix.Contracts.Notifications;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Domain;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

/// <summary>Sign-in of the customer portal, apart from the sign-in of the staff:
/// <b>password, then the second factor</b> through a <see cref="PortalChallenge"/> -- each step runs inside
/// <see cref="IUnitOfWork.ExecuteAsync{T}"/> so that the lockout counter is saved with it --; the second factor is
/// an authenticator app (TOTP), a code by email or a code by SMS, queued through the notification service; the
/// <b>session</b> is a <see cref="CustomerToken"/> bound to the SecurityStamp of the account, and the result is a
/// <see cref="PortalSessionDto"/> carrying the customer's name.
/// </summary>
public sealed class PortalAuthService(
    SalesDbContext db,
    IUnitOfWork unitOfWork,
    PortalService portal,
    INotificationService notifications,
    INotificationChannels channels,
    IPluginSettings settings,
    ICustomerTokenIssuer tokens,
    IDataProtectionProvider protection,
    IConfiguration configuration,
    ILogger<PortalAuthService> logger,
    TimeProvider clock
) {
    /// <summary>Lifetime, in minutes, of a login challenge and of a code sent by SMS during setup; also told to
    /// the customer in the message composed in <see cref="SendCodeAsync"/>.</summary>
    private const int ChallengeMinutes = 10;

    /// <summary>Protector of the pending secret of the TOTP enroll.</summary>
    private IDataProtector Protector => protection.CreateProtector("PrileNix.Sales.Portal.Totp");

    /// <summary>Issuer that goes to the URI of the TOTP.</summary>
    private string Issuer => configuration["Portal:Issuer"] is { Length: > 0 } issuer ? issuer : "PrileNix";

    /// <summary>
    /// Verifies the password: the first step of the login. It issues a <see cref="PortalChallenge"/> and, if the
    /// factor is email or SMS, sends its code: the customer cannot login without the second step. The answer is
    /// uniform on purpose: a not registered, deactivated, locked or password-incorrect account all return
    /// the same code.
    /// </summary>
    /// <param name="request">the email, the password and the language of the code.</param>
    /// <param name="cancellationToken">cancellation of the request.</param>
    /// <returns>the challenge and the factor it expects.</returns>
    public async Task<PortalChallengeDto> LoginAsync(PortalLoginRequest request, CancellationToken cancellationToken)
        => Outcome(await unitOfWork.ExecuteAsync(async ct => {
            var now = clock.GetUtcNow();
            var email = PortalAccount.NormalizeEmail(request.Email);
            var account = await db.PortalAccounts.SingleOrDefaultAsync(a => a.Email == email, ct);
            var customer = account is null
                ? null : await db.Customers.AsNoTracking().SingleOrDefaultAsync(
                    c => c.Id == account.CustomerId && c.IsActive, ct);
            // Accounts that still need setup cannot sign in with a password. They must finish
            // through the setup link first.
            if (account is null || customer is null || !account.IsActive || account.SetupRequired) {
                // Same hashing time as the one of a real account, so that
                // the response time does not say whether the email exists.
                PortalPasswords.Verify(request.Password, null);
                return ((PortalChallengeDto?)null, "portal_login_failed");
            }
            // A locked account is refused before the password is checked, and this attempt does
            // not count as another failure.
            if (account.IsLocked(now)) return ((PortalChallengeDto?)null, "portal_login_failed");
            if (!PortalPasswords.Verify(request.Password, account.PasswordHash)) {
                account.Failed(now);
                return ((PortalChallengeDto?)null, "portal_login_failed");
            }

            // Only the hash of the token is stored with the challenge. The plain token goes back
            // to the client and is the only way to reach the challenge in VerifyAsync.
            var (token, tokenHash) = PortalLoginToken.NewToken();
            string? code = null;
            // TOTP accounts get no sent code, so the challenge has a null CodeHash and
            // SecondFactorOk skips the sent-code comparison.
            if (account.TwoFactor is PortalTwoFactor.Email or PortalTwoFactor.Sms) {
                code = PortalCodes.NewNumericCode();
                await SendCodeAsync(account, customer.Name, code, request.Language,
                    account.TwoFactor == PortalTwoFactor.Sms ? account.Phone : null, ct);
            }
            // The challenge expires ChallengeMinutes after it is issued: one issued at 12:00 is
            // invalid from 12:10.
            db.PortalChallenges.Add(new(account.Id, tokenHash, code is null ? null : PortalCodes.Hash(code),
                now, now.AddMinutes(ChallengeMinutes)));
            // PhoneHint is null unless the factor is SMS with a number on file.
            return (new(token, account.TwoFactor) { PhoneHint = Hint(account) }, null);
        }, cancellationToken));

    /// <summary>
    /// Finishes the login with the code. Accepts the TOTP (with the anti-replay of its counter), the code
    /// that arrived by email, the code that arrived by SMS, or a recovery code.
    /// </summary>
    /// <param name="request">the challenge and the code.</param>
    /// <param name="cancellationToken">cancellation of the request.</param>
    /// <returns>the session of the Portal.</returns>
    public async Task<PortalSessionDto> VerifyAsync(PortalVerifyRequest request, CancellationToken cancellationToken)
        => Outcome(await unitOfWork.ExecuteAsync(async ct => {
            var now = clock.GetUtcNow();
            // A missing challenge is hashed as an empty string. It finds no row and ends in the
            // same error as a wrong token.
            var challenge = await db.PortalChallenges.SingleOrDefaultAsync(
                c => c.TokenHash == PortalLoginToken.Hash(request.Challenge ?? ""), ct);
            var account = challenge is null ? null
                : await db.PortalAccounts.SingleOrDefaultAsync(a => a.Id == challenge.AccountId, ct);
            var customer = account is null ? null
                : await db.Customers.AsNoTracking().SingleOrDefaultAsync(
                    c => c.Id == account.CustomerId && c.IsActive, ct);
            // An expired challenge, an inactive or locked account and an inactive customer all get
            // the same error code.
            if (challenge is null || !challenge.IsValid(now) || account is null || !account.IsActive
                || customer is null || account.IsLocked(now))
                return ((PortalSessionDto?)null, "portal_code_invalid");

            // A wrong code counts against both the challenge and the account. The failure is
            // returned rather than thrown, so the unit of work completes and both counters are
            // saved with it; Outcome raises the DomainException only after the transaction.
            if (!SecondFactorOk(account, challenge.CodeHash, request.Code, now)) {
                challenge.Failed();
                account.Failed(now);
                return ((PortalSessionDto?)null, "portal_code_invalid");
            }

            // The challenge and the sign-in are recorded only after the second factor passes.
            challenge.Use(now);
            account.SignedIn(now);
            return (Session(account, customer.Name), null);
        }, cancellationToken));

    /// <summary>
    /// Renews the session of the Portal, after checking through the PortalService that the account is still active.
    /// </summary>
    /// <param name="accountId">account of the token of the application.</param>
    /// <param name="cancellationToken">cancellation of the request.</param>
    /// <returns>the new session.</returns>
    public async Task<PortalSessionDto> RefreshAsync(Guid accountId, CancellationToken cancellationToken) {
        var account = await portal.ActiveAccountAsync(accountId, cancellationToken);
        // SingleAsync throws if the customer row is missing, so the session is never issued
        // without a name.
        var name = await db.Customers.AsNoTracking().Where(c => c.Id == account.CustomerId)
            .Select(c => c.Name).SingleAsync(cancellationToken);
        return Session(account, name);
    }

    /// <summary>
    /// Disables all the sessions of an account by renewing its SecurityStamp.
    /// </summary>
    /// <param name="accountId">account whose sessions are being disabled.</param>
    /// <param name="cancellationToken">cancellation of the request.</param>
    public Task SignOutEverywhereAsync(Guid accountId, CancellationToken cancellationToken)
        => unitOfWork.ExecuteAsync(async ct => {
            var account = await db.PortalAccounts.SingleOrDefaultAsync(a => a.Id == accountId, ct)
                ?? throw new ForbiddenException();
            // Tokens are issued bound to the SecurityStamp, so a new stamp leaves every earlier
            // token on the old value.
            account.NewStamp();
        }, cancellationToken);

    /// <summary>
    /// Starts completing the account from the token of a setup link. A new TOTP secret is always prepared and
    /// kept pending on the link, because at this moment the person chooses the factor; the SMS is offered only if
    /// the sales settings allow it and the SMS channel is available.
    /// </summary>
    /// <param name="request">token in the link.</param>
    /// <param name="cancellationToken">cancellation of the request.</param>
    /// <returns>email, name, TOTP secret and URI, and the factors allowed.</returns>
    public Task<PortalSetupDto> SetupStartAsync(PortalSetupStartRequest request, CancellationToken cancellationToken)
        => unitOfWork.ExecuteAsync(async ct => {
            var (link, account, customerName) = await LinkAsync(request.Token, ct);
            // Every call makes a new secret and replaces the pending one. Only its protected form
            // is kept on the link, while the plain Base32 is returned to be shown.
            var secret = Totp.NewSecret();
            link.Pending(Protector.Protect(Base32.Encode(secret)));
            return new PortalSetupDto(account.Email, customerName, !account.SetupRequired, account.TwoFactor,
                Base32.Encode(secret), Totp.Uri(Issuer, account.Email, secret)) {
                SmsAvailable = await SmsAllowedAsync(ct),
                PhoneHint = Hint(account)
            };
        }, cancellationToken);

    /// <summary>
    /// Sends the code of the SMS of the setup. Two cases: first completion -- the person gives the telephone number,
    /// which is remembered pending on the link and is the one confirmed later by the code -- and the one of an
    /// account already complete that asks for a new code of the factor of SMS, to the number of the account.
    /// </summary>
    /// <param name="request">token, language and telephone number.</param>
    /// <param name="cancellationToken">cancellation of the request.</param>
    /// <returns>the suffix of the number to show.</returns>
    public Task<PortalSetupSmsDto> SetupSmsAsync(PortalSetupSmsRequest request, CancellationToken cancellationToken)
        => unitOfWork.ExecuteAsync(async ct => {
            var (link, account, customerName) = await LinkAsync(request.Token, ct);
            string number;
            // On first completion the number comes from the request. On a complete account it is
            // always the account's own number, and the request's number is ignored.
            if (account.SetupRequired) {
                if (!await SmsAllowedAsync(ct))
                    throw new DomainException("portal_sms_unavailable");
                number = PhoneNumbers.Mobile(request.Phone);
            }
            else
                number = account is { TwoFactor: PortalTwoFactor.Sms, Phone: not null } ? account.Phone! : null!;
            // Either branch can give null, and both end in portal_phone_invalid before any code is
            // made.
            if (number is null) throw new DomainException("portal_phone_invalid");

            var code = PortalCodes.NewNumericCode();
            // The link keeps the number with the code's hash, so a later ConfirmCode returns the
            // number that received the code.
            link.SendCode(number, PortalCodes.Hash(code), clock.GetUtcNow().AddMinutes(ChallengeMinutes));
            // Passing the number sends this code by SMS rather than by email.
            await SendCodeAsync(account, customerName, code, request.Language, number, ct);
            return new PortalSetupSmsDto(PhoneNumbers.Hint(number));
        }, cancellationToken);

    /// <summary>
    /// Finishes the completing. In the first one, it requires a strong password and the chosen factor with its
    /// enrol (pending TOTP secret confirmed, or pending telephone number confirmed with the code).
    /// On an account already complete it only replaces the password, and for the TOTP and SMS factors it demands
    /// the CURRENT code or a recovery code first. Either way it opens the session as a login would.
    /// </summary>
    /// <param name="request">token, password, factor and enrol.</param>
    /// <param name="cancellationToken">cancellation of the request.</param>
    /// <returns>session and the recovery codes of a first completion.</returns>
    public async Task<PortalSetupResultDto> SetupCompleteAsync(PortalSetupRequest request, CancellationToken cancellationToken)
        => Outcome(await unitOfWork.ExecuteAsync(async ct => {
            var now = clock.GetUtcNow();
            var (link, account, customerName) = await LinkAsync(request.Token, ct);
            // The password is checked before any code, so a weak password fails without spending a
            // code attempt.
            if (!PortalPasswords.IsStrong(request.Password, account.Email))
                throw new DomainException("portal_password_weak", ChallengeMinutes);

            IReadOnlyList<string> recovery = [];
            if (!account.SetupRequired) {
                // The link alone is not enough: it reaches whoever reads the mailbox, and the password is replaced
                // in the SAME step. The code can be the one of the current factor or a recovery code.
                if (account.IsLocked(now)) return ((PortalSetupResultDto?)null, "portal_code_invalid");
                // The code is checked against the current factor. For TOTP, SecondFactorOk gets no
                // sent-code hash, so it accepts only a fresh TOTP step or a recovery code. For
                // SMS, the number confirmed on the link must equal the account's own number.
                // Otherwise a recovery code is tried.
                var current = account.TwoFactor switch {
                    PortalTwoFactor.Totp => SecondFactorOk(account, null, request.CurrentCode, now),
                    PortalTwoFactor.Sms => link.ConfirmCode(request.CurrentCode, now) == account.Phone
                        || account.UseRecoveryCode(request.CurrentCode),
                    _ => true
                };
                if (!current) {
                    account.Failed(now);
                    return ((PortalSetupResultDto?)null, "portal_code_invalid");
                }
                // Only the password changes. The factor stays as it was, and no recovery codes are
                // returned.
                account.ChangePassword(PortalPasswords.Hash(request.Password));
            }
            else if (request.Method == PortalTwoFactor.Totp) {
                var protectedSecret = link.PendingTotpSecret;
                // Data Protection throws on a payload it cannot unprotect, so a tampered pending
                // secret fails here.
                var secret = protectedSecret is null ? null : Base32.Decode(Protector.Unprotect(protectedSecret));
                var step = secret is null ? null
                    : Totp.Verify(secret, request.Code, now, null);
                if (step is null) throw new DomainException("portal_code_invalid");
                // The step that confirmed the secret is handed over together with the protected
                // secret.
                recovery = account.Configure(PortalPasswords.Hash(request.Password),
                    PortalTwoFactor.Totp, link.PendingTotpSecret, step, null);
            }
            else if (request.Method == PortalTwoFactor.Email)
                recovery = account.Configure(PortalPasswords.Hash(request.Password),
                    PortalTwoFactor.Email, null, null, null);
            else if (request.Method == PortalTwoFactor.Sms) {
                // The telephone number by itself was not checked: it counts only with the code that
                // arrived by it, which is the confirmation.
                var phone = link.ConfirmCode(request.Code, now);
                if (phone is null) return ((PortalSetupResultDto?)null, "portal_code_invalid");
                recovery = account.Configure(PortalPasswords.Hash(request.Password),
                    PortalTwoFactor.Sms, null, null, phone);
            }
            else
                throw new DomainException("portal_two_factor_required");

            // The link is consumed only after every check has passed.
            link.Use(now);
            account.SignedIn(now);
            return (new PortalSetupResultDto(Session(account, customerName), recovery), null);
        }, cancellationToken));

    /// <summary>
    /// Invites a customer by email: matches an existing customer or creates one, then issues the portal
    /// account and sends the link of the first access.
    /// </summary>
    /// <param name="request">name, email and language of the letter.</param>
    /// <param name="cancellationToken">cancellation of the request.</param>
    /// <returns>the result of the invitation.</returns>
    public Task<Guid> InviteAsync(InviteCustomerRequest request, CancellationToken cancellationToken)
        => unitOfWork.ExecuteAsync(async ct => {
            var customerId = await portal.MatchOrCreateCustomerAsync(
                new OnlineContact(request.Name.Trim(), request.Email, null), ct);
            return await portal.InviteAsync(customerId, new InvitePortalRequest {
                Email = request.Email, Language = request.Language
            }, ct);
        }, cancellationToken);

    /// <summary>
    /// Resets the second factor of a portal account from the back office.
    /// </summary>
    /// <param name="accountId">account of the portal of the customer being reset.</param>
    /// <param name="by">user of the backoffice who is performing the reset.</param>
    /// <param name="cancellationToken">cancellation of the request.</param>
    public Task ResetTwoFactorAsync(Guid accountId, string by, CancellationToken cancellationToken)
        => unitOfWork.ExecuteAsync(async ct => {
            var account = await db.PortalAccounts.SingleOrDefaultAsync(a => a.Id == accountId, ct)
                ?? throw new NotFoundException("PortalAccount", accountId);
            account.ResetTwoFactor(by, clock.GetUtcNow());
            logger.LogInformation("Second factor of portal account {Account} reset by {User}", account.Id, by);
        }, cancellationToken);

    // --- Internal ---------------------------------------------------------

    /// <summary>Unwraps the outcome of the transaction: an error code becomes a DomainException.</summary>
    private static T Outcome<T>((T? Value, string? Error) outcome) where T : class
        => outcome.Error is null ? outcome.Value! : throw new DomainException(outcome.Error);

    /// <summary>Session of the application of an account: customer token + the name to show.</summary>
    private PortalSessionDto Session(PortalAccount account, string customerName) {
        // Binding the SecurityStamp lets SignOutEverywhereAsync end this session later.
        var token = tokens.Issue(account.Id, account.CustomerId, account.Email, account.SecurityStamp);
        return new(token.Token, token.ExpiresAt, customerName, account.Email);
    }

    /// <summary>SMS only if the sales settings allow it AND the SMS channel is available.</summary>
    private async Task<bool> SmsAllowedAsync(CancellationToken cancellationToken) {
        // Both gates: the setting of the sales module (on unless turned off) and the channel itself.
        var enabled = (await settings.GetAsync("sales", cancellationToken)).Flag("portal.sms", true);
        // If the setting is off, the channel is not asked at all.
        return enabled && await channels.IsAvailableAsync("sms", cancellationToken);
    }

    /// <summary>Suffix of the number of the SMS to show; null if the account does not receive by SMS.</summary>
    private static string? Hint(PortalAccount account)
        => account is { TwoFactor: PortalTwoFactor.Sms, Phone: not null } ? PhoneNumbers.Hint(account.Phone) : null;

    /// <summary>
    /// Validates the second factor: the TOTP of the account (refusing a step already used), the code sent by
    /// email or SMS against its hash, and otherwise a recovery code.
    /// </summary>
    private bool SecondFactorOk(PortalAccount account, string? sentCodeHash, string? code, DateTimeOffset now) {
        // A blank code fails before any hashing, so it can never match a recovery code.
        if (string.IsNullOrWhiteSpace(code)) return false;
        // A wrong TOTP does not fail here. It falls through to the recovery-code check.
        if (account.TwoFactor == PortalTwoFactor.Totp && account.TotpSecret is { } protectedSecret) {
            var step = Totp.Verify(Base32.Decode(Protector.Unprotect(protectedSecret)), code, now, account.TotpLastStep);
            // Recording the step means SecondFactorOk passes it as TotpLastStep on the next call,
            // so the same code cannot be used twice.
            if (step is not null) {
                account.TotpUsed((long)step);
                return true;
            }
        }
        // Both sides are hashes compared ordinally, and the comparison applies only when the
        // challenge carries a sent code.
        if (account.TwoFactor is PortalTwoFactor.Email or PortalTwoFactor.Sms
            && sentCodeHash is not null && string.Equals(PortalCodes.Hash(code), sentCodeHash, StringComparison.Ordinal))
            return true;
        // Recovery codes are accepted whatever the account's factor is.
        return account.UseRecoveryCode(code);
    }

    /// <summary>
    /// Resolves the token of a setup link to its account and customer. A token that does not exist or is no
    /// longer valid, or whose account or customer is inactive, gets the same error code.
    /// </summary>
    private async Task<(PortalLoginToken Link, PortalAccount Account, string CustomerName)> LinkAsync(
        string? token, CancellationToken cancellationToken) {
        var now = clock.GetUtcNow();
        var link = await db.PortalLoginTokens.SingleOrDefaultAsync(
            t => t.TokenHash == PortalLoginToken.Hash(token ?? ""), cancellationToken);
        var account = link is null ? null
            : await db.PortalAccounts.SingleOrDefaultAsync(a => a.Id == link.AccountId, cancellationToken);
        var customer = account is null ? null
            : await db.Customers.AsNoTracking().SingleOrDefaultAsync(
                c => c.Id == account.CustomerId && c.IsActive, cancellationToken);
        if (link is null || !link.IsValid(now) || account is null || !account.IsActive || customer is null)
            throw new DomainException("portal_link_invalid");
        return (link, account, customer.Name);
    }

    /// <summary>
    /// Queues the code of the login: by SMS when a telephone number is given, otherwise by email, with the code,
    /// its lifetime and the name as parameters of the template.
    /// </summary>
    /// <param name="account">account being sent the code.</param>
    /// <param name="customerName">name of the client to address in the message.</param>
    /// <param name="code">the literal code to send.</param>
    /// <param name="language">preferred language; null uses the default.</param>
    /// <param name="phone">telephone number for the SMS channel; null for email.</param>
    /// <param name="cancellationToken">cancellation of the request.</param>
    private Task SendCodeAsync(PortalAccount account, string customerName, string code, string? language,
        string? phone, CancellationToken cancellationToken) {
        // The language is trimmed, lowercased and cut to two characters: " EN-GB" becomes "en",
        // and "e" stays "e".
        var lang = string.IsNullOrWhiteSpace(language)
            ? null : language.Trim().ToLowerInvariant()[..Math.Min(2, language.Trim().Length)];
        // Only one channel is used, so an SMS code does not also go out by email.
        return notifications.EnqueueAsync(new() {
            Template = "sales.portal_code",
            // Only the channel of the recipient.
            OnlyPreferredChannel = true,
            Recipient = phone is null
                ? new(customerName, account.Email, null, null, account.CustomerId, "email")
                : new(customerName, null, "+" + phone, null, account.CustomerId, "sms"),
            Language = lang,
            Parameters = new Dictionary<string, string> {
                ["code"] = code,
                ["minutes"] = ChallengeMinutes.ToString(CultureInfo.InvariantCulture),
                ["name"] = customerName
            },
            Reference = "sales.portal" + ':' + account.Email
        }, cancellationToken);
    }
}
