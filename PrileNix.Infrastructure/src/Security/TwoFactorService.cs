/*
 * Runs two-factor sign-in for AppUser accounts on top of ASP.NET Core Identity. It reads the
 * policy from the "security" settings and records each enabled method as a user claim. It sends
 * email and SMS codes through the notification queue, sets up authenticator apps with a QR image,
 * and remembers trusted devices by storing only a SHA-256 hash of a random token. Most flows call
 * PolicyAsync first, so a settings change applies on the next call. Challenge tickets are bound to
 * the current database key, and trusted devices are bound to the user's security stamp, so
 * changing either invalidates them.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using QRCoder;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Notifications;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Infrastructure.Persistence;

namespace PrileNix.Infrastructure.Security;

/// <summary>
/// الدخول الثنائي. السياسة في الإعدادات.
/// </summary>
public sealed partial class TwoFactorService(
    UserManager<AppUser> users,
    CoreDbContext db,
    IPluginSettings settings,
    INotificationService notifications,
    INotificationChannels channels,
    IUnitOfWork unitOfWork,
    IDataProtectionProvider protection,
    ICurrentDatabase database,
    TimeProvider clock)
{
    /// <summary>
    /// These claim types, stored with the value "true", mark an enabled method. MethodsOfAsync
    /// reads them and ResetAsync removes all three.
    /// </summary>
    public const string AppClaim = "tfc.2fa.app";
    public const string EmailClaim = "tfc.2fa.email";
    public const string SmsClaim = "tfc.2fa.sms";
    /// <summary>
    /// An individual administrative requirement, checked only when the policy mode is Roles.
    /// </summary>
    public const string RequiredClaim = "tfc.2fa.required";
    /// <summary>
    /// How many recovery codes EnableAsync and NewRecoveryCodesAsync generate per batch.
    /// </summary>
    public const int RecoveryCodes = 10;

    /// <summary>
    /// حامل الشفرة عن الجهاز المعروف. اسمه حسب القاعدة لأن الكوكي مقيد بمسار قاعدتها:
    /// جهاز يعرف المشغل لا يعرف العميل، فمن دخل القاعدتين وضع له سنداً في كل منهما.
    /// ومن كان رمزه في قاعدة مجهولة فهي تتجاهله، فيدخل كأي جهاز لم يُعرف.
    /// </summary>
    public static string DeviceCookie(string databaseKey) => "tfc_device_" + databaseKey;

    /// <summary>
    /// Once this lifetime passes, Unprotect in UserOfAsync throws, and the ticket resolves to null.
    /// </summary>
    public static readonly TimeSpan ChallengeLifetime = TimeSpan.FromMinutes(10);

    // ---------- السياسة ----------

    public async Task<TwoFactorPolicy> PolicyAsync(CancellationToken cancellationToken)
    {
        // Every policy value comes from the "security" settings section, read again on each call.
        var values = await settings.GetAsync("security", cancellationToken);

        // TryParse accepts numeric strings such as "7"; IsDefined rejects those, so anything
        // unknown falls back to Off.
        var mode = Enum.TryParse<TwoFactorMode>(values.Text("twoFactor"), out var parsed)
            && Enum.IsDefined(parsed) ? parsed : TwoFactorMode.Off;
        // Role names are trimmed and blank entries dropped, so "Admin, ,finance" becomes {Admin,
        // finance}. The set ignores case, so a role named "admin" still matches.
        var roles = (values.Text("twoFactorRoles") ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // App and email default to allowed and SMS to disallowed. Remember days are clamped, so
        // 400 becomes 365 and -3 becomes 0, which turns off remembering in RememberAsync.
        return new TwoFactorPolicy(
            mode,
            roles,
            values.Flag("twoFactorApp", true),
            values.Flag("twoFactorEmail", true),
            values.Flag("twoFactorSms", false),
            Math.Clamp(values.Int("twoFactorRememberDays", 30), 0, 365));
    }

    /// <summary>
    /// هل يلزم هذا المستخدم أن يكون ضمن الثنائي.
    /// </summary>
    public async Task<bool> IsRequiredAsync(AppUser user, TwoFactorPolicy policy) => policy.Mode switch
    {
        // السياسة: الملزمون حسب الأدوار أو بإلزام إداري فردي.
        TwoFactorMode.Roles => await users.GetClaimsAsync(user) is var claims
             && (claims.Any(c => c.Type == RequiredClaim)
                 || (await users.GetRolesAsync(user)).Any(policy.Roles.Contains)),
        TwoFactorMode.Everyone  => true,
        _                       => false,
    };

    /// <summary>هل يلزم وفق سياسة النظام والأدوار وحدها، فيقاس به فرض الثنائي على المستخدم.</summary>
    public async Task<bool> IsRequiredByPolicyAsync(AppUser user, TwoFactorPolicy policy) => policy.Mode switch
    {
        TwoFactorMode.Everyone => true,
        TwoFactorMode.Roles    => (await users.GetRolesAsync(user)).Any(policy.Roles.Contains),
        _                      => false,
    };

    /// <summary>الوسائل المسجلة للمستخدم.</summary>
    public async Task<IReadOnlyList<TwoFactorMethod>> MethodsOfAsync(AppUser user)
    {
        // A disabled user reports no methods even if method claims remain.
        if (!user.TwoFactorEnabled)
        {
            return [];
        }

        var claims = await users.GetClaimsAsync(user);

        var methods = new List<TwoFactorMethod>();
        // Each claim counts only if its channel is still usable: email needs an address, and SMS
        // needs a confirmed, non-empty phone number.
        if (claims.Any(c => c.Type == AppClaim)) methods.Add(TwoFactorMethod.Authenticator);
        if (claims.Any(c => c.Type == EmailClaim) && !string.IsNullOrWhiteSpace(user.Email)) methods.Add(TwoFactorMethod.Email);
        if (claims.Any(c => c.Type == SmsClaim) && user is { PhoneNumberConfirmed: true, PhoneNumber.Length: > 0 }) methods.Add(TwoFactorMethod.Sms);
        return methods;
    }

    /// <summary>
    /// Resolves the user named by a challenge ticket whose protected payload is
    /// "userId|databaseKey", as written by Ticket.
    /// </summary>
    public async Task<AppUser?> UserOfAsync(string? ticket)
    {
        if (string.IsNullOrWhiteSpace(ticket))
        {
            return null;
        }

        try
        {
            // A tampered or expired ticket makes Unprotect throw CryptographicException, which the
            // catch below turns into null.
            var payload = Protector().Unprotect(ticket);
            var parts = payload.Split('|');

            // A ticket issued under another database key is refused, so a challenge from one
            // database cannot finish in another.
            if (parts.Length != 2
                || parts[1] != database.Key)
            {
                return null;
            }

            var user = await users.FindByIdAsync(parts[0]);

            // Locked-out users get null, the same as an unknown id.
            if (user is null || await users.IsLockedOutAsync(user))
            {
                return null;
            }

            return user;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    // ---------- إرسال الرموز ----------

    public Task SendEmailCodeAsync(AppUser user, CancellationToken cancellationToken)
    {
        // The address is checked before any work is queued.
        if (string.IsNullOrWhiteSpace(user.Email))
        {
            throw new DomainException("two_factor_no_email");
        }

        // Token generation and enqueuing run inside the unit of work. OnlyPreferredChannel keeps
        // delivery to email alone.
        return unitOfWork.ExecuteAsync(async ct =>
        {
            var code = await users.GenerateTwoFactorTokenAsync(user, TokenOptions.DefaultEmailProvider);

            await notifications.EnqueueAsync(new NotificationRequest
            {
                Template = "core.two_factor_code",
                OnlyPreferredChannel = true,
                Recipient = new NotificationRecipient(user.UserName!, user.Email, null, user.Id, null, "email"),
                Parameters = new Dictionary<string, string>
                {
                    ["code"]    = code,
                    ["minutes"] = 10.ToString(CultureInfo.InvariantCulture),
                    ["name"]    = user.UserName ?? "",
                },
                Reference = $"core.two_factor:{user.UserName}",
            }, ct);
        }, cancellationToken);
    }

    public async Task SendSmsCodeAsync(AppUser user, string? phone, CancellationToken cancellationToken)
    {
        if (!(await PolicyAsync(cancellationToken)).AllowSms)
        {
            throw new DomainException("two_factor_method_not_allowed");
        }

        // إن أُدخل رقم نُعتمد هو، طُلب تأكيد حيازته لا إرسال الدخول.
        var setup = !string.IsNullOrWhiteSpace(phone);
        // A supplied phone is normalised by PhoneNumbers.Mobile and gets a change-number token.
        // Without one, only an already confirmed stored number is used. If neither yields a
        // number, the call fails as invalid.
        var number = setup ? PhoneNumbers.Mobile(phone) : user.PhoneNumberConfirmed ? user.PhoneNumber : null;

        if (string.IsNullOrEmpty(number))
        {
            throw new DomainException("two_factor_phone_invalid");
        }

        await SendCodeAsync(user, number, setup, cancellationToken);
    }

    /// <summary>
    /// Always sends a change-number (setup) code to the given number. Unlike SendSmsCodeAsync, it
    /// does not check the AllowSms policy.
    /// </summary>
    public Task SendPhoneConfirmationAsync(AppUser user, string number, CancellationToken cancellationToken)
        => SendCodeAsync(user, number, true, cancellationToken);

    private async Task SendCodeAsync(AppUser user, string number, bool setup, CancellationToken cancellationToken)
    {
        // The channel check comes before the rate limit, so an unavailable SMS channel fails
        // without querying notifications.
        if (!await channels.IsAvailableAsync("sms", cancellationToken))
        {
            throw new DomainException("two_factor_sms_unavailable");
        }

        // حد الإرسال.
        var since = clock.GetUtcNow().AddHours(-1);
        // Counts SMS codes of this template queued for the user in the last hour, both setup and
        // sign-in codes. Email codes share the template but have another preferred channel, so
        // they are not counted. With four sent, a fifth is allowed; with five sent, the sixth is
        // refused.
        var sent = await db.Notifications.CountAsync(
            n => n.UserId == user.Id
                 && n.Template == "core.two_factor_code"
                 && n.PreferredChannel == "sms"
                 && n.CreatedAt >= since, cancellationToken);

        if (sent >= 5)
        {
            throw new DomainException("two_factor_sms_limit", 5);
        }

        await unitOfWork.ExecuteAsync(async ct =>
        {
            var code = setup
                ? await users.GenerateChangePhoneNumberTokenAsync(user, number)
                : await users.GenerateTwoFactorTokenAsync(user, TokenOptions.DefaultPhoneProvider);

            // The recipient number gets "+" prepended, so number is passed without it.
            await notifications.EnqueueAsync(new NotificationRequest
            {
                Template = "core.two_factor_code",
                // وسيلة واحدة فقط، هي المختارة وحدها، وإلا دخل الرمز إلى بريده!
                OnlyPreferredChannel = true,
                Recipient = new NotificationRecipient(user.UserName!, null, "+" + number, user.Id, null, "sms"),
                Parameters = new Dictionary<string, string>
                {
                    ["code"]    = code,
                    ["minutes"] = 10.ToString(CultureInfo.InvariantCulture),
                    ["name"]    = user.DisplayName,
                },
                Reference = $"core.two_factor:{user.UserName}",
            }, ct);
        }, cancellationToken);
    }

    /// <summary>
    /// Resetting the key on every call means an app set up earlier stops matching, even if setup is
    /// then abandoned.
    /// </summary>
    public async Task<AuthenticatorSetupDto> StartAppAsync(AppUser user, string issuer)
    {
        await users.ResetAuthenticatorKeyAsync(user);
        var key = (await users.GetAuthenticatorKeyAsync(user))!;

        var label = Uri.EscapeDataString($"{issuer}:{user.UserName}");
        // The label "issuer:username" is escaped as a single path segment. The digits and period
        // values tell the app to show six digits every 30 seconds.
        var uri = $"otpauth://totp/{label}?secret={key}&issuer={Uri.EscapeDataString(issuer)}&digits=6&period=30";

        // Returns the key in lowercase groups for manual entry, the URI, and a QR image of the
        // same URI.
        return new AuthenticatorSetupDto(Group(key), uri, Qr(uri));
    }

    public async Task<IReadOnlyList<string>> EnableAsync(AppUser user, TwoFactorMethod method, string? code, string? phone = null)
    {
        var policy = await PolicyAsync(CancellationToken.None);
        // Recovery is never enabled as a method; otherwise only methods listed in policy.Allowed
        // pass.
        if (method == TwoFactorMethod.Recovery || !policy.Allowed.Contains(method))
        {
            throw new DomainException("two_factor_method_not_allowed");
        }

        // Spaces and dashes are stripped, so "123 456" and "123-456" both become "123456". An
        // empty result is never verified.
        var normalized = new string((code ?? "").Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray());

        // For SMS with no phone given and a confirmed number, a phone two-factor token is
        // verified. Otherwise the phone is normalised, and ChangePhoneNumberAsync both checks the
        // change-number token and stores the number.
        var verified = normalized.Length > 0 && (method switch
        {
            TwoFactorMethod.Authenticator => await users.VerifyTwoFactorTokenAsync(
                user, TokenOptions.DefaultAuthenticatorProvider, normalized),
            TwoFactorMethod.Email => !string.IsNullOrWhiteSpace(user.Email)
                && await users.VerifyTwoFactorTokenAsync(user, TokenOptions.DefaultEmailProvider, normalized),
            TwoFactorMethod.Sms => string.IsNullOrWhiteSpace(phone) && user is { PhoneNumberConfirmed: true, PhoneNumber.Length: > 0 }
                ? await users.VerifyTwoFactorTokenAsync(user, TokenOptions.DefaultPhoneProvider, normalized)
                : PhoneNumbers.Mobile(phone) is { } mobile
                  && (await users.ChangePhoneNumberAsync(user, mobile, normalized)).Succeeded,
            _ => false,
        });

        if (!verified)
        {
            // A wrong code is counted as a failed access before the error is thrown.
            await users.AccessFailedAsync(user);
            throw new DomainException("two_factor_code_invalid");
        }

        // Only Sms reaches the default arm, because other methods were rejected or failed
        // verification earlier.
        var claim = method switch
        {
            TwoFactorMethod.Authenticator => AppClaim,
            TwoFactorMethod.Email            => EmailClaim,
            _                                => SmsClaim,
        };

        // The claim is added only when missing, so enabling the same method twice leaves one
        // claim.
        if (!(await users.GetClaimsAsync(user)).Any(c => c.Type == claim))
        {
            await users.AddClaimAsync(user, new Claim(claim, "true"));
        }

        // الرموز الاحتياطية (RecoveryCodes) لا تُبدّل عند كل تفعيل إضافي.
        var first = !user.TwoFactorEnabled;
        await users.SetTwoFactorEnabledAsync(user, true);

        // New recovery codes are returned on first enabling, or when none remain. Otherwise the
        // list is empty and existing codes stay valid.
        return first || await users.CountRecoveryCodesAsync(user) == 0
            ? [.. await users.GenerateNewTwoFactorRecoveryCodesAsync(user, RecoveryCodes)]
            : [];
    }

    public async Task<IReadOnlyList<string>> NewRecoveryCodesAsync(AppUser user)
    {
        if (!user.TwoFactorEnabled)
        {
            throw new DomainException("two_factor_not_enabled");
        }

        // Generating a new batch replaces the user's earlier recovery codes.
        return [.. await users.GenerateNewTwoFactorRecoveryCodesAsync(user, RecoveryCodes)];
    }

    public async Task DisableAsync(AppUser user, CancellationToken cancellationToken)
    {
        var owner = user;

        var policy = await PolicyAsync(cancellationToken);

        // The check uses IsRequiredAsync, so an individual RequiredClaim also blocks disabling
        // when the mode is Roles.
        if (await IsRequiredAsync(owner, policy))
        {
            throw new DomainException("two_factor_required");
        }

        await ResetAsync(users, db, user, cancellationToken);
    }

    /// <summary>
    /// Static so it can be called with only a UserManager and CoreDbContext. It clears method
    /// claims, recovery codes, the enabled flag, the authenticator key and all trusted devices.
    /// </summary>
    public static async Task ResetAsync(
        UserManager<AppUser> users, CoreDbContext db, AppUser user, CancellationToken cancellationToken)
    {
        var methods = (await users.GetClaimsAsync(user))
            .Where(c => c.Type is AppClaim or EmailClaim or SmsClaim).ToList();

        // RemoveClaimsAsync is skipped when there is nothing to remove.
        if (methods.Count > 0)
        {
            await users.RemoveClaimsAsync(user, methods);
        }

        // Recovery codes are stored as an authentication token under Identity's internal
        // "[AspNetUserStore]" provider name.
        await users.RemoveAuthenticationTokenAsync(user, "[AspNetUserStore]", "RecoveryCodes");
        await users.SetTwoFactorEnabledAsync(user, false);
        await users.ResetAuthenticatorKeyAsync(user);

        // ExecuteDeleteAsync runs directly in the database, without waiting for SaveChanges.
        await db.TrustedDevices.Where(d => d.UserId == user.Id).ExecuteDeleteAsync(cancellationToken);
    }

    // ---------- الجهاز المعروف ----------

    public async Task<(string Token, DateTimeOffset ExpiresAt)?> RememberAsync(
        AppUser user, string? userAgent, CancellationToken cancellationToken)
    {
        var policy = await PolicyAsync(cancellationToken);

        // With remembering turned off, no token is issued and the caller gets null.
        if (policy.RememberDays <= 0)
        {
            return null;
        }

        // 32 random bytes become base64url without padding: 44 characters minus one "=", giving
        // 43.
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

        var now = clock.GetUtcNow();

        // Only the hash is stored; the plain token is returned once, for the cookie. The current
        // security stamp is stored so a later stamp change invalidates the device.
        var device = new TrustedDevice
        {
            UserId = user.Id,
            TokenHash = Hash(token),
            Name = DeviceName(userAgent),
            Stamp = await users.GetSecurityStampAsync(user),
            CreatedAt = now,
            ExpiresAt = now.AddDays(policy.RememberDays),
        };

        db.TrustedDevices.Add(device);
        await db.SaveChangesAsync(cancellationToken);

        return (token, device.ExpiresAt);
    }

    public async Task<bool> IsTrustedAsync(AppUser user, string? token, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        // The lookup is keyed by both hash and user, so a token from another user's device does
        // not match.
        var hash = Hash(token);
        var device = await db.TrustedDevices.SingleOrDefaultAsync(
            d => d.TokenHash == hash && d.UserId == user.Id, cancellationToken);

        var now = clock.GetUtcNow();

        // Missing, expired or stale-stamp devices are refused but not deleted here.
        if (device is null || device.ExpiresAt <= now || device.Stamp != await users.GetSecurityStampAsync(user))
        {
            return false;
        }

        // A successful check records its time and saves immediately.
        device.LastUsedAt = now;
        await db.SaveChangesAsync(cancellationToken);

        return true;
    }

    public async Task<IReadOnlyList<TrustedDeviceDto>> DevicesAsync(
        AppUser user, string? currentToken, CancellationToken cancellationToken)
    {
        // The current token's hash lets the list flag which row is this device.
        var current = string.IsNullOrWhiteSpace(currentToken) ? null : Hash(currentToken);
        var stamp = await users.GetSecurityStampAsync(user);
        var now = clock.GetUtcNow();

        var devices = await db.TrustedDevices.AsNoTracking()
            .Where(d => d.UserId == user.Id)
            .OrderByDescending(d => d.CreatedAt)
            .ToListAsync(cancellationToken);

        // All of the user's rows are loaded, then expired or stale-stamp ones are hidden in
        // memory, though they remain stored.
        return devices.Where(d => d.ExpiresAt > now && d.Stamp == stamp)
            .Select(d => new TrustedDeviceDto(d.Id, d.Name, d.CreatedAt, d.LastUsedAt, d.ExpiresAt, d.TokenHash == current))
            .ToList();
    }

    /// <summary>
    /// A null deviceId deletes every device of the user. Otherwise only that device is deleted, and
    /// only if it belongs to userId.
    /// </summary>
    public Task ForgetDevicesAsync(Guid userId, Guid? deviceId, CancellationToken cancellationToken)
        => db.TrustedDevices
            .Where(d => d.UserId == userId && (deviceId == null || d.Id == deviceId))
            .ExecuteDeleteAsync(cancellationToken);

    // ---------- أدوات ----------

    private ITimeLimitedDataProtector Protector() => protection
        .CreateProtector("PrileNix.TwoFactor.Challenge")
        .ToTimeLimitedDataProtector();

    /// <summary>
    /// Ticket and UserOfAsync share the same protector purpose; if the purpose string changed,
    /// existing tickets would fail to unprotect.
    /// </summary>
    private string Ticket(AppUser user) => Protector().Protect($"{user.Id}|{database.Key}", ChallengeLifetime);

    /// <summary>
    /// Uppercase hex of SHA-256, 64 characters, used both when storing and when looking up tokens.
    /// </summary>
    private static string Hash(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    public static string? EmailHint(string? email)
    {
        if (string.IsNullOrWhiteSpace(email)) return null;

        var at = email.IndexOf('@');
        // No "@", or "@" as the first character, gives no hint.
        if (at <= 0) return null;

        return email[..1] + new string('*', Math.Max(1, at - 1)) + email[at..];
    }

    /// <summary>
    /// Only confirmed numbers longer than five characters get a hint.
    /// </summary>
    public static string? PhoneHint(AppUser? user)
        => user is { PhoneNumberConfirmed: true, PhoneNumber.Length: > 5 }
            ? PhoneNumbers.Hint(user.PhoneNumber)
            : null;

    /// <summary>
    /// إطلاق خفيف يكفي للتمييز.
    /// </summary>
    private static string DeviceName(string? ua)
    {
        var s = ua ?? "";

        // Edge is checked before Chrome, and Chrome before Safari, because their user-agent
        // strings also contain the later tokens.
        var browser = s.Contains("Edg/", StringComparison.Ordinal) ? "Edge"
            : s.Contains("Firefox/", StringComparison.Ordinal) ? "Firefox"
            : s.Contains("Chrome/", StringComparison.Ordinal) ? "Chrome"
            : s.Contains("Safari/", StringComparison.Ordinal) ? "Safari"
            : "";

        // Android is checked before Linux, and iPhone/iPad before Mac OS, because those user
        // agents also mention the later names.
        var os = s.Contains("Windows", StringComparison.Ordinal) ? "Windows"
            : s.Contains("Android", StringComparison.Ordinal) ? "Android"
            : s.Contains("iPhone", StringComparison.Ordinal) || s.Contains("iPad", StringComparison.Ordinal) ? "iOS"
            : s.Contains("Mac OS", StringComparison.Ordinal) ? "macOS"
            : s.Contains("Linux", StringComparison.Ordinal) ? "Linux"
            : "";

        var known = string.Join(" · ", new[] { browser, os }.Where(x => x.Length > 0));

        // A recognised user agent gives something like "Firefox · Windows". Otherwise the raw
        // string is returned, cut to 100 characters, and a null user agent gives "".
        return known.Length > 0 ? known : (s.Length > 100 ? s[..100] : s);
    }

    /// <summary>
    /// Splits the key into groups of four and lowercases it, so "ABCDEFGHIJ" makes (10 + 3) / 4 = 3
    /// groups: "abcd efgh ij".
    /// </summary>
    private static string Group(string key)
        => string.Join(' ', Enumerable.Range(0, (key.Length + 3) / 4)
            .Select(i => key.Substring(i * 4, Math.Min(4, key.Length - i * 4)))).ToLowerInvariant();

    private static string Qr(string text)
    {
        using var generator = new QRCodeGenerator();
        // Error-correction level M, and 5 pixels per module below.
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        var svg = new SvgQRCode(data).GetGraphic(5);

        // Returns the SVG as a base64 data URI that can be used directly as an image source.
        return "data:image/svg+xml;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(svg));
    }
}
