/*
 * Runs a two-step portal sign-in. LoginAsync sends the email, password and a captcha token, and
 * stores the challenge that comes back. VerifyAsync then posts that challenge with the user's
 * code, saves the returned session and navigates to the requested return target. SendLinkAsync
 * instead asks for an emailed sign-in link, and Restart clears the challenge and link state.
 * VerifyAsync depends on _challenge having been set by a successful LoginAsync.
 */
using Microsoft.AspNetCore.Components;
using PrileNix.Contracts.Portal;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Portal.Pages;

public partial class Login : PortalComponentBase
{
    [Inject]
    private PortalAppInfo App { get; set; } = null!;

    [Inject]
    private IPortalCulture Culture { get; set; } = null!;

    private PortalCaptcha _captcha = null!;
    private string _email = "";
    private string _password = "";
    private string _code = "";
    private PortalChallengeDto? _challenge;
    private bool _linkMode;
    private bool _linkSent;

    [SupplyParameterFromQuery(Name = "return")]
    public string? Return { get; set; }

    private async Task LoginAsync()
    {
        var token = await _captcha.TokenAsync();

        if (await TryAsync(async () =>
        {
            var challenge = await Api.PostAsync<PortalChallengeDto>("public/sales/portal/login", new PortalLoginRequest
            {
                Email = _email.Trim(), Password = _password, Language = Culture.Language
            }, new Dictionary<string, string> { ["X-Captcha-Token"] = token });

            _challenge = challenge;
        }))
        {
            // Once a challenge arrives, the password is cleared so it does not linger, and the
            // code field starts empty.
            _password = "";
            _code = "";
        }
        else
        {
            // Only a failed attempt resets the captcha, so the next try gets a fresh token.
            await _captcha.ResetAsync();
        }
    }

    private async Task VerifyAsync()
    {
        PortalSessionDto? session = null;

        // Requiring a non-null session means a successful call with no body does not sign the user
        // in.
        if (await TryAsync(async () =>
        {
            session = await Api.PostAsync<PortalSessionDto>("public/sales/portal/login/verify", new PortalVerifyRequest
            {
                Challenge = _challenge!.Challenge, Code = _code.Trim()
            });
        }) && session is not null)
        {
            await Session.SetAsync(new PortalSession(
                session.Token, session.ExpiresAt, session.CustomerName, session.Email));

            Go(SalesPortalPlugin.SafeReturn(Return, App, string.Empty));
        }
    }

    private async Task SendLinkAsync()
    {
        _linkSent = false;
        var token = await _captcha.TokenAsync();

        if (await TryAsync(() => Api.PostAsync("public/sales/portal/login-link", new LoginLinkRequest
        {
            Email = _email.Trim(), ReturnPath = App.BasePath, Language = Culture.Language
        }, new Dictionary<string, string> { ["X-Captcha-Token"] = token })))
        {
            _linkSent = true;
        }

        // The link request resets the captcha whether it succeeds or fails.
        await _captcha.ResetAsync();
    }

    private void Restart()
    {
        _challenge = null;
        _linkMode = false;
        _linkSent = false;
        Error = null;
    }

    private void Go(string target)
    {
        // Targets starting with '/' force a full page load; other targets use client-side
        // navigation.
        if (target.StartsWith('/'))
        {
            Navigation.NavigateTo(target, true);
        }
        else
        {
            Navigation.NavigateTo(target);
        }
    }
}
