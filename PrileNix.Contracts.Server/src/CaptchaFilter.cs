using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;

namespace PrileNix.Contracts.Server;

/// <summary>Refuses a request when no bot check is configured or when the request omitted or failed it. The answer is
/// Problem Details with a localized title and the code as an extension.</summary>
public sealed class CaptchaFilter : IEndpointFilter
{
    public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        var http = context.HttpContext;
        var localizer = http.RequestServices.GetRequiredService<IStringLocalizer>();

        var verifier = await http.RequestServices.GetCaptchaVerifierAsync(http.RequestAborted);
        // A guarded endpoint with no configured provider answers 503 instead of letting the
        // request through.
        if (verifier is null)
            return Problem(503, "captcha_not_configured", localizer);

        var token = http.Request.Headers["X-Captcha-Token"].ToString();
        // An empty, whitespace-only or over-4096-character token is refused without calling the
        // provider; the remote address may be null.
        var verified = !(string.IsNullOrWhiteSpace(token) || token.Length > 4096)
            && await verifier.VerifyAsync(token, http.Connection.RemoteIpAddress?.ToString(), http.RequestAborted);

        return verified ? await next(context) : Problem(400, "captcha_failed", localizer);
    }

    /// <summary>
    /// The title is localized under "Error." plus the code, so each new code wants a matching
    /// resource entry.
    /// </summary>
    private static IResult Problem(int status, string code, IStringLocalizer localizer) =>
        TypedResults.Problem(title: localizer["Error." + code], statusCode: status,
            extensions: new Dictionary<string, object?> { ["code"] = code });
}
