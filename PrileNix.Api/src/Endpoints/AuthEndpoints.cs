/*
 * Maps the /auth API: anonymous database discovery, password and service-code sign-in, refresh and
 * logout, plus signed-in routes under /me for profile, phone, password, UI preferences, personal
 * tokens and two-step verification. Password sign-in checks the user through UserManager, then
 * asks TwoFactorService for a challenge; if one comes back, the client finishes through the
 * /login/2fa routes using that challenge. Every successful sign-in ends the same way: an audit
 * entry, the database cookie from RememberDatabase and tokens from TokensAsync. UI preferences are
 * stored as user claims of fixed types that the PUT routes write and GET /me reads back. Signed-in
 * routes find the user through the token's sub claim.
 */
using System.Security.Claims;
using FluentValidation;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Lists;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Infrastructure.Logs;
using PrileNix.Infrastructure.Menu;
using PrileNix.Infrastructure.Persistence;
using PrileNix.Infrastructure.Security;
using PrileNix.Infrastructure.Users;
using PrileNix.Infrastructure.Installation;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Localization;
using Microsoft.IdentityModel.JsonWebTokens;

namespace PrileNix.Api.Endpoints;

/// <summary>Kimlik doğrulama endpoint'leri.</summary>
public static class AuthEndpoints
{
    /// <summary>
    /// Claim types that hold per-user UI preferences; the /me/theme, /me/ribbon and
    /// /me/filter-panel routes write them and GET /me reads them.
    /// </summary>
    private const string ThemeClaim = "ui_theme";
    private const string RibbonClaim = "ui_ribbon";
    private const string FilterPanelClaim = "ui_filter_panel";

    // Seçilen veritabanı bir çerezde hatırlanır; böylece veritabanı
    // seçimi sayfa yenilemede kaybolmaz.
    private static void RememberDatabase(HttpContext http, ICurrentDatabase database)
        => http.Response.Cookies.Append("PrileNix.Database", database.Key, new CookieOptions
        {
            HttpOnly = true,
            Secure = http.Request.IsHttps,
            SameSite = SameSiteMode.Strict,
            Path = "/",
            MaxAge = TimeSpan.FromDays(365),
        });

    /// <summary>
    /// Registers every route on one /auth group; the two-step routes are added through MapTwoFactor
    /// between login and refresh.
    /// </summary>
    public static void MapAuthEndpoints(this IEndpointRouteBuilder api)
    {
        // The prefix and the "Auth" tag apply to every route below, including the nested
        // /me/tokens and /me/2fa groups.
        var group = api.MapGroup("/auth").WithTags("Auth");

        // Outside the cloud every catalog entry is listed. In the cloud the host is resolved to an
        // address and at most one definition is returned; OfType drops the null from a failed
        // lookup, which yields the empty list.
        group.MapGet("/databases", (HttpContext http, DatabaseCatalog databases, Tenancy tenancy) =>
        {
            // Buluttayken liste ziyaret edilen adresin veritabanından
            // ibarettir; bilinmeyen bir adreste liste BOŞ gelir.
            IEnumerable<DatabaseDefinition> visible = tenancy.IsCloud
                ? new[] { databases.FindByAddress(tenancy.Resolve(http.Request.Host).Address) }
                    .OfType<DatabaseDefinition>()
                : databases.All;
            // Only key, name and test flag are exposed, so the anonymous caller never sees
            // anything else from the definition.
            return visible.Select(d => new DatabaseInfo(d.Key, d.Name, d.IsTest)).ToList();
        }).AllowAnonymous();

        // Bulutta, ziyaret edilen adresin hangi veritabanına ait olduğunu
        // giriş ekranına bildirir.
        group.MapGet("/site", (HttpContext http, DatabaseCatalog databases, Tenancy tenancy) =>
        {
            // Outside the cloud the sign-in screen gets a flag of false and no domain, database or
            // address.
            if (!tenancy.IsCloud)
            {
                return new SiteInfo(false, null, null, null);
            }

            // In the cloud the database may be null when the host maps to no known address, but
            // the resolved address is still returned so the screen can show it.
            var site = tenancy.Resolve(http.Request.Host);
            var definition = databases.FindByAddress(site.Address);
            return new SiteInfo(true, tenancy.Domain,
                definition is null ? null : new DatabaseInfo(definition.Key, definition.Name, definition.IsTest),
                site.Address);
        }).AllowAnonymous();

        // Yanıt, adresin bulunup bulunmamasından bağımsızdır.
        group.MapPost("/remind-address", (
            HttpContext http,
            RemindAddressRequest request,
            CompanyAddressReminder reminder) =>
        {
            // The caller's UI culture is reduced to a two-letter language code and passed along
            // with the email; the route always returns 204, and the strict rate limit applies.
            reminder.Remind(request.Email, System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
            return Results.NoContent();
        }).AllowAnonymous().RequireRateLimiting("public-strict");

        // Service sign-in redeems a one-time code for the current database instead of checking a
        // password; it skips the two-step challenge and goes straight to tokens.
        group.MapPost("/service", async (
            HttpContext http,
            ServiceLoginRequest request,
            ICurrentDatabase database,
            ServiceSessions sessions,
            UserManager<AppUser> users,
            TokenService tokens,
            CancellationToken ct) =>
        {
            // RedeemAsync returns both the user and a role, and the role is stored as the extra
            // detail of the audit entry.
            var (user, role) = await sessions.RedeemAsync(request.Code, database.Key, users);
            Audit.Write(http, "service_login", true, user.UserName, user.UserName!, role);
            // The database cookie is set only after the code has been redeemed, so a failed redeem
            // leaves the remembered database unchanged.
            RememberDatabase(http, database);
            return Results.Ok(await TokensAsync(users, tokens, user, ct));
        }).AllowAnonymous().RequireRateLimiting("public-strict");

        // Password sign-in; unknown user, locked account and wrong password all end in the same
        // invalid_credentials problem, and only the audit entry records which case it was.
        group.MapPost("/login", async (
            HttpContext http,
            ICurrentDatabase database,
            LoginRequest request,
            UserManager<AppUser> users,
            TokenService tokens,
            TwoFactorService twoFactor,
            IStringLocalizer localizer,
            CancellationToken ct) =>
        {
            // A missing user name becomes an empty string, so the lookup and the audit entry never
            // get null.
            var name = request.UserName ?? "";
            var user = await users.FindByNameAsync(name);
            // A locked account is rejected before its password is checked, so guesses against it
            // neither succeed nor add to the failure count.
            if (user is null || await users.IsLockedOutAsync(user))
            {
                Audit.Write(http, "login_failed", false, name, name, user is null ? "login_unknown_user" : "login_locked");
                return InvalidCredentials(localizer);
            }

            if (!await users.CheckPasswordAsync(user, request.Password ?? ""))
            {
                // AccessFailedAsync raises the Identity failure count, which is what eventually
                // puts the account into lockout for the check above.
                await users.AccessFailedAsync(user);
                Audit.Write(http, "login_failed", false, name, name, "login_bad_password");
                return InvalidCredentials(localizer);
            }
            // The failure count is reset once the password is right, before the second step is
            // decided.
            await users.ResetAccessFailedCountAsync(user);

            // Parola doğru olsa da ikinci adım gerekebilir; o zaman jeton
            // yerine yalnız bir challenge döner.
            var device = http.Request.Cookies[TwoFactorService.DeviceCookie(database.Key)];
            // The remembered-device cookie for this database is passed in and may be null;
            // BeginAsync returns null when no second step is required.
            var challenge = await twoFactor.BeginAsync(user, device, ct);
            if (challenge is not null)
            {
                Audit.Write(http, "login_2fa_required", true, user.UserName!, user.UserName!, database.Key);
                // With a challenge pending, the response carries no tokens and the database cookie
                // is not set yet; /login/2fa or /login/2fa/enable completes the sign-in.
                return Results.Ok(new LoginResponse(null, null, null, challenge));
            }

            Audit.Write(http, "login", true, user.UserName!, user.UserName!, database.Key);
            RememberDatabase(http, database);
            return Results.Ok(await TokensAsync(users, tokens, user, ct));
        }).AllowAnonymous();

        // Two-step routes share this group, so they also live under /auth.
        MapTwoFactor(group);

        // The refresh token is consumed as part of the lookup, so the same token cannot be
        // redeemed twice through this route.
        group.MapPost("/refresh", async (RefreshRequest request, UserManager<AppUser> users, TokenService tokens, IStringLocalizer localizer, ICurrentDatabase database, ServiceSessions sessions, CancellationToken ct) =>
        {
            var userId = await tokens.ConsumeRefreshTokenAsync(request.RefreshToken ?? "", ct);
            // A token that does not resolve to an id yields no user, and that goes to the 401
            // below.
            var user = userId is null ? null : await users.FindByIdAsync(userId.Value.ToString());

            // Servis oturumu kilit yerine servis erişiminin hâlâ açık olup
            // olmadığına göre denetlenir.
            var serviceSession = user is not null && ServiceSessions.IsServiceUserName(user.UserName);

            // Yenilerken de kilitlenmiş hesap reddedilir.
            if (user is null || (serviceSession ? !sessions.Allowed(database.Key) : await users.IsLockedOutAsync(user)))
                return Results.Problem(title: localizer["Error.session_expired"], statusCode: 401,
                    extensions: new Dictionary<string, object?> { ["code"] = "session_expired" });
            // Unlike sign-in, the issued token set is returned directly rather than wrapped in
            // LoginResponse.
            return Results.Ok(await tokens.IssueAsync(user, await users.GetRolesAsync(user), ct));
        }).AllowAnonymous();

        // Every personal-token route needs a signed-in caller, and each one passes the caller's
        // sub id as the owner to PersonalTokenService.
        var personal = group.MapGroup("/me/tokens").RequireAuthorization();
        // Lists only the tokens that belong to the caller's id.
        personal.MapGet("/", (ClaimsPrincipal principal, PersonalTokenService service, CancellationToken ct) =>
            service.ListAsync(Guid.Parse(principal.FindFirstValue(JwtRegisteredClaimNames.Sub)!), ct));
        // The new token is created for the caller's id from the request body.
        personal.MapPost("/", (CreatePersonalTokenRequest request, ClaimsPrincipal principal, PersonalTokenService service, CancellationToken ct) =>
            service.CreateAsync(Guid.Parse(principal.FindFirstValue(JwtRegisteredClaimNames.Sub)!), request, ct));
        // The route constraint rejects ids that are not GUIDs before the handler runs.
        personal.MapDelete("/{id:guid}", async (Guid id, ClaimsPrincipal principal, PersonalTokenService service, CancellationToken ct) =>
        {
            // Yalnızca sahibi yönetebilir; başkasının anahtarını sorarsa bulamaz.
            await service.RevokeAsync(Guid.Parse(principal.FindFirstValue(JwtRegisteredClaimNames.Sub)!), id, ct);
            // The response is 204 whether or not a token with that id belonged to the caller.
            return Results.NoContent();
        });

        // Logout consumes the refresh token and returns 204 whatever happens; the audit entry is
        // written only when the token led to an existing user.
        group.MapPost("/logout", async (HttpContext http, RefreshRequest request, TokenService tokens, UserManager<AppUser> users, CancellationToken ct) =>
        {
            // Çıkışın başarılı olup olmadığı yanıta YANSITILMAZ.
            Guid? userId = await tokens.ConsumeRefreshTokenAsync(request.RefreshToken ?? "", ct);
            // The user is looked up only to name the audit entry; nothing else about the account
            // changes here.
            var user = userId is null ? null : await users.FindByIdAsync(userId.Value.ToString());
            if (user is not null)
            {
                // Logout is audited without the extra detail that the sign-in entries carry.
                Audit.Write(http, "logout", true, user.UserName, user.UserName!);
            }
            return Results.NoContent();
        }).AllowAnonymous();

        // Builds the signed-in user's profile for the client from three sources: role claims in
        // the access token, the stored user and its claims, and server settings.
        group.MapGet("/me", async (ClaimsPrincipal principal, PermissionService permissions, UserManager<AppUser> users, IPluginSettings settings, CurrentDatabase database, IDocumentTypeAvailability documentTypes, MenuOrderService menuOrder, CancellationToken ct) =>
        {
            // Roles come from the token's "role" claims, not from the store, so a role change
            // shows up only after new tokens are issued.
            var roles = principal.FindAll("role").Select(c => c.Value).ToList();
            // Permissions are computed from those token roles.
            var permissionSet = await permissions.GetForRolesAsync(roles, ct);

            var me = await users.FindByIdAsync(principal.FindFirstValue(JwtRegisteredClaimNames.Sub)!);
            // If the stored user is gone, an empty claim list stands in, so every preference below
            // falls back to its default.
            var userClaims = me is null
                ? (IList<Claim>)new List<Claim>()
                : await users.GetClaimsAsync(me);
            var theme = userClaims.FirstOrDefault(c => c.Type == ThemeClaim)?.Value;
            // A missing or unparsable ribbon claim gives null, meaning the client should use
            // ribbonDefault.
            var ribbon = Enum.TryParse<RibbonPosition>(
                userClaims.FirstOrDefault(c => c.Type == RibbonClaim)?.Value, out var r) ? r : (RibbonPosition?)null;
            var defaults = await settings.GetAsync("core.lists", ct);
            // The server default is read from the "ribbon" text of the core.lists settings; if
            // that does not parse, Top is used.
            var ribbonDefault = Enum.TryParse<RibbonPosition>(defaults.Text("ribbon"), out var d) ? d : RibbonPosition.Top;

            var userInfo = new UserInfo(
                Guid.Parse(principal.FindFirstValue(JwtRegisteredClaimNames.Sub)!),
                principal.FindFirstValue(JwtRegisteredClaimNames.Name) ?? "",
                roles,
                permissionSet.Order().ToList(),
                theme,
                ribbon,
                ribbonDefault,
                new DatabaseInfo(database.Key, database.Definition.Name, database.IsTest))
            {
                // Disabled document types and permissions are sorted, with ordinal order for the
                // type names, so the list order does not depend on the source.
                DisabledDocumentTypes = (await documentTypes.DisabledAsync(ct)).Order(StringComparer.Ordinal).ToList(),
                MustChangePassword = userClaims.Any(c => c.Type == "tfc.must_change_password"),
                MenuGroupOrder = await menuOrder.GetAsync(ct),
            };
            // The with expression copies the record and overlays the stored profile fields; when
            // the user is missing they become null or false, and DisplayName falls back to the
            // token's name claim, then to "".
            userInfo = userInfo with
            {
                FirstName = me?.FirstName,
                LastName = me?.LastName,
                DisplayName = me?.DisplayName ?? principal.FindFirstValue(JwtRegisteredClaimNames.Name) ?? "",
                Phone = me?.PhoneNumber,
                PhoneConfirmed = me?.PhoneNumberConfirmed ?? false,
                PendingPhone = me?.PendingPhoneNumber,
                FilterPanelPosition = Enum.TryParse<ListPanelPosition>(
                    userClaims.FirstOrDefault(c => c.Type == FilterPanelClaim)?.Value, out var fp) && Enum.IsDefined(fp) ? fp : ListPanelPosition.Hidden,
            };
            return userInfo;
        }).RequireAuthorization();

        // Oturum sahibi kendi adını ve soyadını değiştirir.
        group.MapPut("/me/profile", async (SaveOwnProfileRequest request, ClaimsPrincipal principal, UserManager<AppUser> users, IStringLocalizer localizer) =>
        {
            // Only the caller's own record is looked up; the request body carries no user id.
            var user = await users.FindByIdAsync(principal.FindFirstValue(JwtRegisteredClaimNames.Sub)!);
            if (user is null) return Results.NotFound();
            (user.FirstName, user.LastName) = UserProfiles.Names(request.FirstName, request.LastName);
            // The update result goes to UserEndpoints.Ensure before the 204 is returned.
            UserEndpoints.Ensure(await users.UpdateAsync(user), localizer);
            return Results.NoContent();
        }).RequireAuthorization();

        // Telefon yalnız oturum sahibinin kendi hesabı için değiştirilir.
        group.MapPost("/me/phone", async (SetOwnPhoneRequest request, ClaimsPrincipal principal, UserManager<AppUser> users, UserProfiles profiles, CancellationToken ct) =>
        {
            // The number goes to UserProfiles.RequestOwnAsync rather than straight onto the user,
            // and the rate limit bounds how often it can be requested.
            var user = await users.FindByIdAsync(principal.FindFirstValue(JwtRegisteredClaimNames.Sub)!);
            if (user is null) return Results.NotFound();
            await profiles.RequestOwnAsync(user, request.Phone, ct);
            return Results.NoContent();
        }).RequireAuthorization().RequireRateLimiting("public");

        // Confirms a pending phone change with a code; the audit entry records the phone number
        // read from the user after ConfirmOwnAsync has run.
        group.MapPost("/me/phone/confirm", async (HttpContext http, ConfirmOwnPhoneRequest request, ClaimsPrincipal principal, UserManager<AppUser> users, UserProfiles profiles) =>
        {
            var user = await users.FindByIdAsync(principal.FindFirstValue(JwtRegisteredClaimNames.Sub)!);
            if (user is null) return Results.NotFound();
            await profiles.ConfirmOwnAsync(user, request.Code);
            Audit.Write(http, "phone_confirmed", true, user.UserName, user.UserName!, user.PhoneNumber);
            return Results.NoContent();
        }).RequireAuthorization().RequireRateLimiting("public");

        group.MapDelete("/me/phone", async (ClaimsPrincipal principal, UserManager<AppUser> users, UserProfiles profiles) =>
        {
            // Removal goes through UserProfiles for the caller's own account only.
            var user = await users.FindByIdAsync(principal.FindFirstValue(JwtRegisteredClaimNames.Sub)!);
            if (user is null) return Results.NotFound();
            await profiles.RemoveOwnAsync(user);
            return Results.NoContent();
        }).RequireAuthorization();

        // Oturum sahibi mevcut parolasıyla yeni parola belirler; ardından
        // zorunlu parola değişikliği işareti kalkar.
        group.MapPost("/me/password", async (HttpContext http, ChangeOwnPasswordRequest request, ClaimsPrincipal principal, UserManager<AppUser> users, IStringLocalizer localizer) =>
        {
            var user = await users.FindByIdAsync(principal.FindFirstValue(JwtRegisteredClaimNames.Sub)!);
            if (user is null) return Results.NotFound();
            // Missing current or new passwords become empty strings, so Identity receives a value
            // and decides the result.
            var result = await users.ChangePasswordAsync(user, request.CurrentPassword ?? "", request.NewPassword ?? "");
            // The audit entry is written before Ensure, so a failed attempt is recorded as well.
            Audit.Write(http, result.Succeeded ? "password_changed" : "password_change_failed", result.Succeeded, user.UserName, user.UserName!);
            UserEndpoints.Ensure(result, localizer);
            // Every must_change_password claim is removed, and GET /me then reports
            // MustChangePassword as false.
            var requiredClaims = (await users.GetClaimsAsync(user))
                .Where(c => c.Type == "tfc.must_change_password").ToList();
            if (requiredClaims.Count > 0) await users.RemoveClaimsAsync(user, requiredClaims);
            return Results.NoContent();
        }).RequireAuthorization().RequireRateLimiting("public");

        // Konum gönderilmezse sunucu varsayılanı geçerli olur.
        group.MapPut("/me/ribbon", async (SaveRibbonPositionRequest request, ClaimsPrincipal principal, UserManager<AppUser> users) =>
        {
            // Saving first removes every ribbon claim and adds at most one back, so a user never
            // holds two.
            var user = await users.FindByIdAsync(principal.FindFirstValue(JwtRegisteredClaimNames.Sub)!);
            if (user is null) return Results.NotFound();
            var claims = (await users.GetClaimsAsync(user)).Where(c => c.Type == RibbonClaim).ToList();
            if (claims.Count > 0) await users.RemoveClaimsAsync(user, claims);
            // A null or undefined position adds no claim, so GET /me returns null for the ribbon
            // and the client falls back to the server default.
            if (request.Position is { } position && Enum.IsDefined(position))
                await users.AddClaimAsync(user, new Claim(RibbonClaim, position.ToString()));
            return Results.NoContent();
        }).RequireAuthorization();

        group.MapPut("/me/filter-panel", async (SaveListPanelPositionRequest request, ClaimsPrincipal principal, UserManager<AppUser> users) =>
        {
            // Saving first removes every filter-panel claim, as the ribbon route does.
            var user = await users.FindByIdAsync(principal.FindFirstValue(JwtRegisteredClaimNames.Sub)!);
            if (user is null) return Results.NotFound();
            var claims = (await users.GetClaimsAsync(user)).Where(c => c.Type == FilterPanelClaim).ToList();
            if (claims.Count > 0) await users.RemoveClaimsAsync(user, claims);
            // Hidden is not stored, because an absent claim already reads back as Hidden in GET
            // /me.
            if (Enum.IsDefined(request.Position) && request.Position != ListPanelPosition.Hidden)
                await users.AddClaimAsync(user, new Claim(FilterPanelClaim, request.Position.ToString()));
            return Results.NoContent();
        }).RequireAuthorization();

        group.MapPut("/me/theme", async (SaveThemeRequest request, ClaimsPrincipal principal, UserManager<AppUser> users) =>
        {
            // The theme is checked against UiThemes.All before any lookup, so an unknown value
            // returns 400 without touching the store.
            if (!UiThemes.All.Contains(request.Theme))
            {
                return Results.ValidationProblem(new Dictionary<string, string[]>
                {
                    ["theme"] = ["Unknown theme."],
                });
            }

            var user = await users.FindByIdAsync(principal.FindFirstValue(JwtRegisteredClaimNames.Sub)!);
            if (user is null) return Results.NotFound();

            // The old theme claims are removed before the new one is added, leaving exactly one
            // theme claim.
            var claims = (await users.GetClaimsAsync(user)).Where(c => c.Type == ThemeClaim).ToList();
            if (claims.Count > 0) await users.RemoveClaimsAsync(user, claims);
            await users.AddClaimAsync(user, new Claim(ThemeClaim, request.Theme));
            return Results.NoContent();
        }).RequireAuthorization();
    }

    /// <summary>
    /// Issues tokens for the user's current stored roles and wraps them in LoginResponse with no
    /// challenge; every sign-in that succeeds here ends through this method.
    /// </summary>
    private static async Task<LoginResponse> TokensAsync(UserManager<AppUser> users, TokenService tokens, AppUser user, CancellationToken ct)
    {
        var issued = await tokens.IssueAsync(user, await users.GetRolesAsync(user), ct);
        return new LoginResponse(issued.AccessToken, issued.RefreshToken, issued.ExpiresAt, null);
    }

    /// <summary>
    /// Asks TwoFactorService to remember this browser under its User-Agent; when it returns a token
    /// and expiry, they go into a cookie named per database.
    /// </summary>
    private static async Task RememberDeviceAsync(HttpContext http, TwoFactorService twoFactor, ICurrentDatabase database, AppUser user, CancellationToken ct)
    {
        var remembered = await twoFactor.RememberAsync(user, http.Request.Headers.UserAgent.ToString(), ct);
        if (remembered is { } device)
        {
            var (token, expires) = device;
            // The cookie path is /api/auth, so the browser sends it to the auth routes, where
            // login and GET /me/2fa read it, and the database-keyed name keeps devices separate
            // per database.
            http.Response.Cookies.Append(TwoFactorService.DeviceCookie(database.Key), token, new CookieOptions
            {
                HttpOnly = true,
                Secure = http.Request.IsHttps,
                SameSite = SameSiteMode.Strict,
                Path = "/api/auth",
                Expires = expires,
            });
        }
    }

    /// <summary>
    /// The client can branch on the "code" extension, since the title depends on the localizer.
    /// </summary>
    private static IResult ChallengeExpired(IStringLocalizer localizer)
        => Results.Problem(title: localizer["Error.two_factor_challenge_expired"], statusCode: 401,
            extensions: new Dictionary<string, object?> { ["code"] = "two_factor_challenge_expired" });

    /// <summary>
    /// Used when a challenge is still valid but the code given for it fails verification.
    /// </summary>
    private static IResult CodeInvalid(IStringLocalizer localizer)
        => Results.Problem(title: localizer["Error.two_factor_code_invalid"], statusCode: 401,
            extensions: new Dictionary<string, object?> { ["code"] = "two_factor_code_invalid" });

    /// <summary>
    /// Parola doğrulandıktan sonraki ikinci adım ile kişinin kendi
    /// iki adımlı doğrulama ayarları.
    /// </summary>
    private static void MapTwoFactor(RouteGroupBuilder group)
    {
        // Completes a password sign-in that returned a challenge; the challenge identifies the
        // user, so this route asks for no password.
        group.MapPost("/login/2fa", async (
                HttpContext http,
                TwoFactorLoginRequest request,
                TwoFactorService twoFactor,
                UserManager<AppUser> users,
                TokenService tokens,
                ICurrentDatabase database,
                IStringLocalizer localizer,
                CancellationToken ct) =>
            {
                // An unknown or expired challenge yields no user and the request gets the
                // challenge-expired problem.
                var user = await twoFactor.UserOfAsync(request.Challenge);
                if (user is null)
                {
                    return ChallengeExpired(localizer);
                }
                // A wrong code is audited with the method used, and the challenge is not discarded
                // here.
                if (!await twoFactor.VerifyAsync(user, request.Method, request.Code))
                {
                    Audit.Write(http, "login_2fa_failed", false, user.UserName!, user.UserName!, request.Method.ToString());
                    return CodeInvalid(localizer);
                }

                // The device is remembered only after the code has passed, and only when the
                // client asks for it.
                if (request.RememberDevice)
                {
                    await RememberDeviceAsync(http, twoFactor, database, user, ct);
                }
                Audit.Write(http, "login", true, user.UserName!, user.UserName!, database.Key);
                RememberDatabase(http, database);
                return Results.Ok(await TokensAsync(users, tokens, user, ct));
            })
            .AllowAnonymous()
            .RequireRateLimiting("public");

        // Sends an email code for a pending challenge; nothing is sent if the challenge does not
        // resolve to a user.
        group.MapPost("/login/2fa/email", async (
                TwoFactorChallengeRequest request,
                TwoFactorService twoFactor,
                IStringLocalizer localizer,
                CancellationToken ct) =>
            {
                var user = await twoFactor.UserOfAsync(request.Challenge);
                if (user is null)
                {
                    return ChallengeExpired(localizer);
                }
                await twoFactor.SendEmailCodeAsync(user, ct);
                return Results.NoContent();
            })
            .AllowAnonymous()
            .RequireRateLimiting("public");

        // For a user who still needs setup, the phone comes from CardOr; otherwise null is passed
        // and the user's existing setup applies.
        group.MapPost("/login/2fa/sms", async (
                TwoFactorChallengeRequest request,
                TwoFactorService twoFactor,
                IStringLocalizer localizer,
                CancellationToken ct) =>
            {
                var user = await twoFactor.UserOfAsync(request.Challenge);
                if (user is null)
                {
                    return ChallengeExpired(localizer);
                }
                await twoFactor.SendSmsCodeAsync(user, await twoFactor.NeedsSetupAsync(user) ? CardOr(user, request.Phone) : null, ct);
                return Results.NoContent();
            })
            .AllowAnonymous()
            .RequireRateLimiting("public");

        // Authenticator setup during sign-in is only offered while the user still needs setup;
        // otherwise the request gets the same challenge-expired problem as a bad challenge.
        group.MapPost("/login/2fa/app", async (
                TwoFactorChallengeRequest request,
                TwoFactorService twoFactor,
                IStringLocalizer localizer,
                CancellationToken ct) =>
            {
                var user = await twoFactor.UserOfAsync(request.Challenge);
                if (user is null || !await twoFactor.NeedsSetupAsync(user))
                {
                    return ChallengeExpired(localizer);
                }
                // The localized app title is passed as the issuer for the authenticator setup.
                var setup = await twoFactor.StartAppAsync(user, Issuer(localizer));
                return Results.Ok(setup);
            })
            .AllowAnonymous()
            .RequireRateLimiting("public");

        // Finishes first-time setup during sign-in: it turns on the chosen method, then signs the
        // user in as /login/2fa does.
        group.MapPost("/login/2fa/enable", async (
                HttpContext http,
                TwoFactorLoginRequest request,
                TwoFactorService twoFactor,
                UserManager<AppUser> users,
                TokenService tokens,
                ICurrentDatabase database,
                IStringLocalizer localizer,
                CancellationToken ct) =>
            {
                var user = await twoFactor.UserOfAsync(request.Challenge);
                if (user is null || !await twoFactor.NeedsSetupAsync(user))
                {
                    return ChallengeExpired(localizer);
                }

                // EnableAsync receives the method, code and optional phone, and returns the codes
                // that go back to the client.
                var codes = await twoFactor.EnableAsync(user, request.Method, request.Code, request.Phone);
                Audit.Write(http, "two_factor_enabled", true, user.UserName!, user.UserName!, request.Method.ToString());

                if (request.RememberDevice)
                {
                    await RememberDeviceAsync(http, twoFactor, database, user, ct);
                }
                Audit.Write(http, "login", true, user.UserName!, user.UserName!, database.Key);
                RememberDatabase(http, database);
                // The response carries both the codes and the tokens, because this request also
                // completes the sign-in.
                return Results.Ok(new TwoFactorEnabledDto(codes, await TokensAsync(users, tokens, user, ct)));
            })
            .AllowAnonymous()
            .RequireRateLimiting("public");

        // Routes for managing the signed-in user's own two-step settings; each one resolves the
        // user through Me.
        var me2fa = group.MapGroup("/me/2fa").RequireAuthorization();

        me2fa.MapGet("/", async (
            HttpContext http,
            ClaimsPrincipal principal,
            UserManager<AppUser> users,
            TwoFactorService twoFactor,
            ICurrentDatabase database,
            CancellationToken ct) =>
        {
            // Me throws NotFoundException if the token's user no longer exists, instead of
            // returning NotFound as the profile routes do.
            var user = await Me(principal, users);
            var policy = await twoFactor.PolicyAsync(ct);
            var methods = await twoFactor.MethodsOfAsync(user);
            // The recovery-code count is only looked up while two-step is enabled; otherwise 0 is
            // reported.
            return new TwoFactorStatusDto(
                methods.Contains(TwoFactorMethod.Authenticator),
                methods.Contains(TwoFactorMethod.Email),
                await twoFactor.IsRequiredAsync(user, policy),
                policy.Allowed,
                user.TwoFactorEnabled ? await users.CountRecoveryCodesAsync(user) : 0,
                user.Email,
                policy.RememberDays,
                await twoFactor.DevicesAsync(user,
                    http.Request.Cookies[TwoFactorService.DeviceCookie(database.Key)], ct))
            {
                // SMS status and the phone hint are set in the initializer rather than through the
                // constructor.
                SmsEnabled = methods.Contains(TwoFactorMethod.Sms),
                PhoneHint = TwoFactorService.PhoneHint(user),
            };
        });

        // Starts authenticator setup for a signed-in user; unlike the sign-in variant, there is no
        // needs-setup check.
        me2fa.MapPost("/app", async (ClaimsPrincipal principal, UserManager<AppUser> users, TwoFactorService twoFactor, IStringLocalizer localizer) =>
            await twoFactor.StartAppAsync(await Me(principal, users), Issuer(localizer)));

        me2fa.MapPost("/email", async (ClaimsPrincipal principal, UserManager<AppUser> users, TwoFactorService twoFactor, CancellationToken ct) =>
        {
            await twoFactor.SendEmailCodeAsync(await Me(principal, users), ct);
            return Results.NoContent();
        });
        // A blank phone falls back through CardOr to the confirmed number on the account.
        me2fa.MapPost("/sms", async (TwoFactorPhoneRequest request, ClaimsPrincipal principal, UserManager<AppUser> users, TwoFactorService twoFactor, CancellationToken ct) =>
        {
            var user = await Me(principal, users);
            await twoFactor.SendSmsCodeAsync(user, CardOr(user, request.Phone), ct);
            return Results.NoContent();
        }).RequireRateLimiting("public");

        // One handler is registered for each of the three confirm paths. Since C# 5 the foreach
        // variable is new on each pass, so each route keeps its own method.
        foreach (var (path, method) in new[]
        {
            ("/app/confirm", TwoFactorMethod.Authenticator),
            ("/email/confirm", TwoFactorMethod.Email),
            ("/sms/confirm", TwoFactorMethod.Sms),
        })
        {
            me2fa.MapPost(path, async (HttpContext http, TwoFactorCodeRequest request, ClaimsPrincipal principal, UserManager<AppUser> users, TwoFactorService twoFactor) =>
            {
                var user = await Me(principal, users);
                // The phone from the request is passed for every method, not only SMS.
                var codes = await twoFactor.EnableAsync(user, method, request.Code, request.Phone);
                Audit.Write(http, "two_factor_enabled", true, user.UserName!, user.UserName!, method.ToString());
                // No tokens are returned, because the caller is already signed in.
                return new TwoFactorEnabledDto(codes, null);
            }).RequireRateLimiting("public");
        }

        // Creates new recovery codes and audits the event, but does not record the codes
        // themselves.
        me2fa.MapPost("/recovery-codes", async (HttpContext http, ClaimsPrincipal principal, UserManager<AppUser> users, TwoFactorService twoFactor) =>
        {
            var user = await Me(principal, users);
            var codes = await twoFactor.NewRecoveryCodesAsync(user);
            Audit.Write(http, "two_factor_recovery_codes", true, user.UserName!, user.UserName!);
            return new TwoFactorEnabledDto(codes, null);
        });

        // Turning two-step off needs the current password again; a wrong one returns
        // invalid_credentials and is not counted toward lockout.
        me2fa.MapPost("/disable", async (HttpContext http, DisableTwoFactorRequest request, ClaimsPrincipal principal, UserManager<AppUser> users, TwoFactorService twoFactor, IStringLocalizer localizer, CancellationToken ct) =>
        {
            var user = await Me(principal, users);
            if (!await users.CheckPasswordAsync(user, request.Password ?? ""))
            {
                return InvalidCredentials(localizer);
            }
            await twoFactor.DisableAsync(user, ct);
            Audit.Write(http, "two_factor_disabled", true, user.UserName!, user.UserName!);
            return Results.NoContent();
        }).RequireRateLimiting("public");

        me2fa.MapDelete("/devices/{id:guid}", async (Guid id, ClaimsPrincipal principal, TwoFactorService twoFactor, CancellationToken ct) =>
        {
            // Passes the caller's id and the device id to ForgetDevicesAsync.
            await twoFactor.ForgetDevicesAsync(Guid.Parse(principal.FindFirstValue(JwtRegisteredClaimNames.Sub)!), id, ct);
            return Results.NoContent();
        });
        me2fa.MapDelete("/devices", async (ClaimsPrincipal principal, TwoFactorService twoFactor, CancellationToken ct) =>
        {
            // Passes null in place of a device id; this is the route for all of the caller's
            // devices.
            await twoFactor.ForgetDevicesAsync(Guid.Parse(principal.FindFirstValue(JwtRegisteredClaimNames.Sub)!), null, ct);
            return Results.NoContent();
        });
    }

    /// <summary>
    /// Finds the signed-in user through the token's sub claim, or throws NotFoundException with
    /// that claim value, or "" if the claim is missing.
    /// </summary>
    private static async Task<AppUser> Me(ClaimsPrincipal principal, UserManager<AppUser> users)
        => await users.FindByIdAsync(principal.FindFirstValue(JwtRegisteredClaimNames.Sub)!)
            ?? throw new NotFoundException("User", principal.FindFirstValue(JwtRegisteredClaimNames.Sub) ?? "");

    /// <summary>
    /// The localized "App.Title" text is the issuer label used for authenticator setup.
    /// </summary>
    private static string Issuer(IStringLocalizer localizer) => localizer["App.Title"];

    /// <summary>
    /// Shared by password sign-in and two-step disable, so every password failure looks the same to
    /// the client.
    /// </summary>
    private static IResult InvalidCredentials(IStringLocalizer localizer)
        => Results.Problem(title: localizer["Error.invalid_credentials"], statusCode: 401,
            extensions: new Dictionary<string, object?> { ["code"] = "invalid_credentials" });

    /// <summary>
    /// Picks the phone for SMS. A non-blank phone is passed as given; a blank one gives null when
    /// the user has a confirmed number, and "-" otherwise, including when the user is null.
    /// </summary>
    private static string? CardOr(AppUser? user, string? phone) => string.IsNullOrWhiteSpace(phone)
        ? !string.IsNullOrEmpty(user?.PhoneNumber) && user.PhoneNumberConfirmed ? null : "-"
        : phone;
}
