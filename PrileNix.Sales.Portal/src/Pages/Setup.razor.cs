/*
 * Lets a user set a portal password and choose a two-factor method using a one-time token carried
 * in the URL fragment. After the first render, the page reads the token and return target from the
 * fragment and starts the setup. The user can then request an SMS code. Completing the setup
 * checks that both passwords match, posts the form and stores the returned session. Continue then
 * navigates to the return target.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PrileNix.Contracts.Portal;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Portal.Pages;

/// <summary>Passwort einmalig setzen bzw. nach einem Reset neu setzen.</summary>
public partial class Setup : PortalComponentBase
{
    [Inject]
    private IPortalCulture Culture
    {
        get;
        set;
    } = default!;
    [Inject]
    private PortalAppInfo App
    {
        get;
        set;
    } = default!;

    [Inject]
    private IJSRuntime Js
    {
        get;
        set;
    } = default!;

    /// <summary>
    /// Taken from the fragment and sent with every setup request.
    /// </summary>
    private string _token = "";
    private string _return = "";

    private string _password = "";
    private string _password2 = "";
    private string _code = "";
    private string _currentCode = "";
    private PortalTwoFactor _method = PortalTwoFactor.Totp;
    private string _phone = "";

    /// <summary>
    /// Stays null until the setup start call succeeds.
    /// </summary>
    private PortalSetupDto? _setup;
    private PortalSetupResultDto? _result;
    private bool _saved;
    private string? _smsHint;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs only once, so the fragment is read and the setup is started a single time.
        if (!firstRender) return;
        // Pairs without an '=' are dropped, and a duplicate key keeps its first value. Values are
        // unescaped but keys are not; for example, "token=a%20b&x" gives token "a b".
        var query = (await Js.InvokeAsync<string>("tfcPortal.takeFragment")).Split('&', System.StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2)).Where(p => p.Length == 2)
            .GroupBy(p => p[0]).ToDictionary(g => g.Key, g => System.Uri.UnescapeDataString(g.First()[1]));

        // A missing key gives null here, which the IsNullOrEmpty check below also catches.
        _token = query.GetValueOrDefault("token")!;
        _return = query.GetValueOrDefault("return")!;
        if (string.IsNullOrEmpty(_token))
        {
            Error = L["Error.portal_link_invalid"];
        }
        else
            await TryAsync(async () => _setup = await Api.PostAsync<PortalSetupDto>("public/sales/portal/setup/start",
                new PortalSetupStartRequest { Token = _token }));
        // A change made in OnAfterRenderAsync does not re-render the page by itself.
        StateHasChanged();
    }

    /// <summary>Fordert einen SMS-Code an.</summary>
    private Task SendSmsAsync() => TryAsync(async () =>
    {
        var sent = await Api.PostAsync<PortalSetupSmsDto>("public/sales/portal/setup/sms",
            new PortalSetupSmsRequest { Token = _token, Phone = _phone.Trim(), Language = Culture.Language });
        _smsHint = sent.PhoneHint;
    });

    private async Task CompleteAsync()
    {
        // Checked before any request, so a mismatch never reaches the API.
        if (_password != _password2)
        {
            Error = L["Sales.Portal.PasswordsDiffer"];
            return;
        }

        // Only proceeds when TryAsync reports success and a result came back.
        if (await TryAsync(async () => _result = await Api.PostAsync<PortalSetupResultDto>("public/sales/portal/setup",
                new PortalSetupRequest
                {
                    Token = _token,
                    Password = _password,
                    Method = _method,
                    Code = _code.Trim(),
                    CurrentCode = _currentCode.Trim()
                })) && _result is { } result)
        {
            _password = _password2 = "";
            await Session.SetAsync(new PortalSession(result.Session.Token, result.Session.ExpiresAt,
                result.Session.CustomerName, result.Session.Email));
        }
    }

    /// <summary>Weiterleitung nach dem Speichern.</summary>
    private void Continue()
    {
        var target = SalesPortalPlugin.SafeReturn(_return, App, "");
        // A local path forces a full page load, while any other target uses normal navigation.
        if (target.StartsWith('/'))
            Navigation.NavigateTo(target, forceLoad: true);
        else
            Navigation.NavigateTo(target);
    }

    /// <summary>Gruppiert den TOTP-Schlüssel zu leichter abzutippenden 4er-Blöcken.</summary>
    private static string Group(string key)
        => string.Join(" ", Enumerable.Range(0, (key.Length + 3) / 4)
            .Select(i => key.Substring(i * 4, System.Math.Min(4, key.Length - i * 4))));
}
