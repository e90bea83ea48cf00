using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Server;
using PrileNix.Infrastructure.Installation;
using PrileNix.Infrastructure.Persistence;
using PrileNix.Infrastructure.Printing;

namespace PrileNix.Infrastructure.Security;

/// <summary>The rules of the public, unauthenticated side (the QR click-and-collect).</summary>
public sealed class PublicApiOptions
{
    public const string Section = "PublicApi";

    /// <summary>The address of the site the customer opens, e.g. https://shop.example.com. Without it the
    /// request's own address is used, which is local for single-site machines.</summary>
    public string? BaseUrl { get; set; }

    /// <summary>How many requests one address may make a minute; the rest are refused. Per address only — a
    /// shared proxy would reduce this to the proxy's address, which is why this is per deployment.</summary>
    public int PermitPerMinute { get; set; } = 60;

    /// <summary>How long a customer token stays valid, in hours. A public page holds no long session, neither
    /// here nor in the browser, so a few hours are enough; within them the customer keeps working without logging in.</summary>
    public int CustomerTokenHours { get; set; } = 2;

    /// <summary>Tighter for the endpoints that carry no login of their own.</summary>
    public int StrictPermitPerMinute { get; set; } = 5;
}

public static class PublicAccessExtensions
{
    /// <summary>Binds the public options and registers the rate limits, the customer token scheme and policy,
    /// and, where the configuration turns it on, the development captcha.</summary>
    public static IServiceCollection AddPublicAccess(this IServiceCollection services, IConfiguration configuration)
    {
        // Bound for the services that read IOptions, such as the customer token lifetime and
        // BaseUrl.
        services.AddOptions<PublicApiOptions>().Bind(configuration.GetSection(PublicApiOptions.Section));
        // The limits are read at start; a change to them takes a restart.
        var options = configuration.GetSection(PublicApiOptions.Section).Get<PublicApiOptions>() ?? new PublicApiOptions();

        services.AddRateLimiter(limiter =>
        {
            limiter.AddPolicy("public", http => PerAddress(http, options.PermitPerMinute));
            limiter.AddPolicy("public-strict", http => PerAddress(http, options.StrictPermitPerMinute));
            limiter.OnRejected = async (context, cancellationToken) =>
            {
                var http = context.HttpContext;
                // The rejection handler is one delegate for all requests, so the localizer is
                // taken from the rejected request's own services.
                var loc = http.RequestServices.GetRequiredService<IStringLocalizer>();
                http.Response.StatusCode = StatusCodes.Status429TooManyRequests;
                // Cut to whole seconds, so a wait of 59.8 s is sent as 59.
                if (context.Lease.TryGetMetadata(MetadataName.RetryAfter, out var wait))
                    http.Response.Headers.RetryAfter = ((int)wait.TotalSeconds).ToString();
                await http.Response.WriteAsJsonAsync(new
                {
                    Status = StatusCodes.Status429TooManyRequests,
                    Title = loc["Error.too_many_requests"].Value,
                    Code = "too_many_requests",
                }, cancellationToken);
            };
        });

        // A customer token is a session of its own, not a user's: its own audience and scheme, and a claim that
        // marks it for the customer pages alone. It is signed with the key of the user tokens.
        services.AddAuthentication().AddJwtBearer("Customer");
        services.AddOptions<JwtBearerOptions>("Customer").Configure<IOptions<JwtOptions>>((bearer, jwt) =>
        {
            // Keeps the claim names as issued, so "account", "stamp" and "customer" are found by
            // exactly those names.
            bearer.MapInboundClaims = false;
            // The audience ends in ".customer", so a user access token, whose audience lacks it,
            // fails here. Thirty seconds of skew replaces the library's default of five minutes.
            bearer.TokenValidationParameters = new TokenValidationParameters
            {
                ValidIssuer = jwt.Value.Issuer,
                ValidAudience = CustomerTokenIssuer.Audience(jwt.Value),
                IssuerSigningKey = jwt.Value.CreateKey(),
                AuthenticationType = "Customer",
                ClockSkew = TimeSpan.FromSeconds(30),
            };
            bearer.Events = new JwtBearerEvents
            {
                OnTokenValidated = async context =>
                {
                    var principal = context.Principal!;
                    // A signed token without a parseable account id is refused.
                    if (!Guid.TryParse(principal.FindFirstValue("account"), out var accountId))
                    {
                        context.Fail("No account.");
                        return;
                    }
                    // The issuer writes "" when there is no stamp; it is passed on as null.
                    var stamp = principal.FindFirstValue("stamp");
                    // Every registered validator must accept. With none registered, any token that
                    // passes signature and lifetime checks is accepted.
                    foreach (var validator in context.HttpContext.RequestServices.GetServices<ICustomerSessionValidator>())
                        if (!await validator.IsValidAsync(accountId, string.IsNullOrEmpty(stamp) ? null : stamp, context.HttpContext.RequestAborted))
                        {
                            context.Fail("The session was signed out.");
                            return;
                        }
                },
            };
        });
        // Only the Customer scheme is tried, and TokenService never puts a "customer" claim into
        // user access tokens.
        services.AddAuthorizationBuilder().AddPolicy("customer", policy => policy
            .AddAuthenticationSchemes("Customer")
            .RequireAuthenticatedUser()
            .RequireClaim("customer"));
        services.AddSingleton<ICustomerTokenIssuer, CustomerTokenIssuer>();

        // The development shortcut is registered only where the configuration turns it on.
        if (configuration.GetValue<bool>("Captcha:Development"))
            services.AddCaptchaVerifier<DevelopmentCaptchaVerifier>();

        return services;

        // There is one bucket per remote address, and requests with no address all share the
        // "unknown" bucket. A configured 0 or less still allows 1 a minute. With no queue, the
        // excess is refused at once. In a fixed window up to twice the limit can pass across a
        // boundary, e.g. 60 just before and 60 just after the minute turns.
        static RateLimitPartition<string> PerAddress(HttpContext http, int permits) => RateLimitPartition.GetFixedWindowLimiter(
            http.Connection.RemoteIpAddress?.ToString() ?? "unknown",
            _ => new FixedWindowRateLimiterOptions
            {
                PermitLimit = Math.Max(1, permits), Window = TimeSpan.FromMinutes(1), QueueLimit = 0,
            });
    }
}

/// <summary>A customer token is the same JWT as the user's, but for a session of its own: its own audience and
/// scheme, and a claim that marks it for the customer pages alone. The key is the one of the user tokens.</summary>
public sealed class CustomerTokenIssuer(IOptions<JwtOptions> jwt, IOptions<PublicApiOptions> options, TimeProvider clock) : ICustomerTokenIssuer
{
    private IOptions<JwtOptions> jwt = jwt;
    private IOptions<PublicApiOptions> options = options;
    private TimeProvider clock = clock;

    /// <summary>
    /// E.g. the audience "PrileNix" gives "PrileNix.customer".
    /// </summary>
    public static string Audience(JwtOptions jwt) => jwt.Audience + ".customer";

    public CustomerToken Issue(Guid accountId, Guid customerId, string email, string? stamp = null)
    {
        var now = this.clock.GetUtcNow();
        // Clamped to 1–720 hours: 0 gives 1 hour, and 1000 gives 720 (30 days).
        var expires = now.AddHours(Math.Clamp(this.options.Value.CustomerTokenHours, 1, 24 * 30));
        var handler = new Microsoft.IdentityModel.JsonWebTokens.JsonWebTokenHandler();
        var descriptor = new SecurityTokenDescriptor
        {
            // The account's stamp is in the token, so a new stamp signs the old token out.
            Subject = new(new[]
            {
                new Claim("sub", accountId.ToString()),
                new Claim("account", accountId.ToString()),
                new Claim("customer", customerId.ToString()),
                new Claim("email", email),
                new Claim("stamp", stamp ?? ""),
            }),
            Issuer = this.jwt.Value.Issuer,
            Audience = Audience(this.jwt.Value),
            NotBefore = now.UtcDateTime,
            Expires = expires.UtcDateTime,
            SigningCredentials = new(this.jwt.Value.CreateKey(), SecurityAlgorithms.HmacSha256),
        };
        return new(handler.CreateToken(descriptor), expires);
    }
}

/// <summary>A captcha check for development and automated tests: only the fixed test response passes, with no
/// outside call. It is registered only where the configuration says.</summary>
public sealed class DevelopmentCaptchaVerifier : ICaptchaVerifier
{
    public const string ValidToken = "development-ok";
    public string Provider => "development";
    public string? SiteKey => null;
    public string? ScriptUrl => null;
    /// <summary>
    /// A null token never passes.
    /// </summary>
    public Task<bool> VerifyAsync(string? token, string? remoteIp, CancellationToken cancellationToken)
        => Task.FromResult(token == ValidToken);
}

/// <summary>Builds the absolute addresses of the public and application pages: the company's address in the
/// cloud, else BaseUrl, and where there is no configured address either the one the request came in on.</summary>
public sealed class PublicUrls(IOptions<PublicApiOptions> options, IServiceProvider services) : IPublicUrls
{
    private IOptions<PublicApiOptions> options = options;
    private IServiceProvider services = services;

    /// <summary>
    /// Refused, e.g.: "/orders/1", "/public/a//b", or any path that holds a backslash.
    /// </summary>
    public string Absolute(string path)
    {
        // Only a public path — the link goes to someone outside, and a path that led elsewhere would
        // hand them something else.
        if (!path.StartsWith("/public/", StringComparison.Ordinal) || path.Contains("//") || path.Contains('\\'))
            throw new ArgumentException("A public path starts with /public/.", nameof(path));

        return this.Base() + path;
    }

    public string App(string path)
    {
        // The opposite check: only an SPA page. A back end path would not answer with a page, and a
        // protocol one would leave this host.
        if (path.StartsWith("/api/", StringComparison.Ordinal) || path.Contains("//") || path.Contains('\\'))
            throw new ArgumentException("An application page path, e.g. /sales/orders/1.", nameof(path));

        // A missing leading slash is added, so "sales/orders/1" becomes "/sales/orders/1".
        return this.Base() + (path.StartsWith('/') ? path : "/" + path);
    }

    private string Base()
    {
        // GetService gives null where a service is not registered, so an installation without
        // these falls through to BaseUrl.
        var tenancy = this.services.GetService<Tenancy>();
        if (tenancy is not null && tenancy.IsCloud)
        {
            var catalog = this.services.GetService<DatabaseCatalog>();
            if (catalog is not null)
            {
                var accessor = this.services.GetService<IHttpContextAccessor>();
                var current = new CurrentDatabase(catalog, accessor);
                var address = catalog.Find(current.Key)?.Address;
                // A database with no address also falls back to BaseUrl.
                if (address is not null)
                    return tenancy.CompanyUrl(address, accessor?.HttpContext?.Request);
            }
        }

        var raw = this.options.Value.BaseUrl;
        if (string.IsNullOrWhiteSpace(raw))
        {
            var http = this.services.GetService<IHttpContextAccessor>()?.HttpContext?.Request;
            raw = http is not null ? $"{http.Scheme}://{http.Host}{http.PathBase}" : null;
        }

        return (raw ?? "http://localhost").TrimEnd('/');
    }
}

public sealed class PrintRenderer(PrintService prints) : IPrintRenderer
{
    public async Task<RenderedPrint> RenderAsync(string definition, Guid id, string language, CancellationToken cancellationToken = default)
    {
        var rendered = await prints.RenderForSystemAsync(definition, id, language, cancellationToken);
        return new RenderedPrint(rendered.Content, rendered.FileName, rendered.ContentType);
    }

    public Task<PrintBlock?> CheckAsync(string definition, Guid id, CancellationToken cancellationToken = default)
        => prints.CheckAsync(definition, id, cancellationToken);
}
