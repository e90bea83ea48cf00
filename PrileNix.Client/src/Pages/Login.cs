/*
 * Renders the sign-in page by hand into a render tree and drives it through AuthService. On load
 * it redeems a service sign-in from the query string if there is one, leaves the page if a user is
 * already signed in, and otherwise loads the site info, the database list and the last used
 * database. Each render shows one of four screens, tried in this order: recovery codes to save, a
 * pending two-factor challenge, the company address or reminder form for a cloud site with no
 * company, and the credentials form. The screens share the page's fields and
 * Auth.PendingTwoFactor, so which one appears depends on state rather than routing. The handlers
 * that submit or send set _busy while they wait and turn an HttpRequestException into the
 * localized network error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Inputs;
using PrileNix.Client.Layout;
using PrileNix.Client.Services;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;
using AutoComplete = Syncfusion.Blazor.Inputs.AutoComplete;

namespace PrileNix.Client.Pages;

/// <summary>
/// The one screen outside the shell (/login): pick a database, enter credentials, get signed in.
/// No chrome, just the logo, title, language switcher and a form. When sign-in needs a second factor
/// the same form becomes the challenge and asks for the code before it ends. On a cloud address with
/// no company behind it the form asks for the company's address first.
/// </summary>
[AllowAnonymous]
[Layout(typeof(EmptyLayout))]
[Route("/login")]
public class Login : ComponentBase
{
    [Inject] NavigationManager Navigation { get; set; } = null!;
    /// <summary>
    /// The page reads Auth.User and Auth.PendingTwoFactor on each render instead of keeping its own
    /// copies, so a call on Auth that changes them also changes the next render.
    /// </summary>
    [Inject] AuthService Auth { get; set; } = null!;
    [Inject] ICultureService Culture { get; set; } = null!;
    [Inject] Microsoft.Extensions.Localization.IStringLocalizer L { get; set; } = null!;

    /// <summary>
    /// This is the EditForm model for the credentials form; being readonly, the form always binds
    /// the same instance while its properties change.
    /// </summary>
    readonly Credentials _model = new();
    /// <summary>
    /// Starts empty, which keeps the database dropdown hidden until OnInitializedAsync fills it;
    /// the dropdown also stays hidden when one or no database is listed.
    /// </summary>
    List<DatabaseInfo> _databases = [];

    /// <summary>
    /// What the root says about the address this page was opened on. A cloud address with no company
    /// behind it gets the company address form (or the reminder form) instead of the sign-in form.
    /// </summary>
    SiteInfo? _site;
    /// <summary>
    /// Holds the label or full host typed into the company address form, which GoToCompany
    /// normalizes.
    /// </summary>
    string? _address;
    /// <summary>
    /// _reminder swaps the company address form for the reminder form; _reminderSent shows the
    /// confirmation line under the email field.
    /// </summary>
    bool _reminder, _reminderSent;
    string? _email;

    /// <summary>
    /// The single message shown by Error() in whichever screen is current. Handlers clear it before
    /// a request and set it from the failure's Message or from the network error text.
    /// </summary>
    string? _error;
    /// <summary>
    /// While true, the submit and send buttons are disabled so a second click cannot start an
    /// overlapping request.
    /// </summary>
    bool _busy;
    /// <summary>
    /// The factor being answered outside setup. SignInAsync resets it to the challenge's first
    /// method and UseAsync switches it.
    /// </summary>
    TwoFactorMethod _method = TwoFactorMethod.Authenticator;

    /// <summary>
    /// The method being set up when the account has to turn two factor on first; null until the user
    /// picks one.
    /// </summary>
    TwoFactorMethod? _setupMethod;
    /// <summary>
    /// The authenticator key and QR image from StartTwoFactorAppAsync, shown only while the
    /// authenticator is being set up.
    /// </summary>
    AuthenticatorSetupDto? _app;
    /// <summary>
    /// The typed code. SubmitCodeAsync does nothing while it is blank, and UseAsync and SignInAsync
    /// clear it.
    /// </summary>
    string? _code;
    /// <summary>
    /// Sent along with the code. The checkbox that sets it only appears when the challenge offers a
    /// positive RememberDays.
    /// </summary>
    bool _remember;
    /// <summary>
    /// Whether a code has gone out by email or text. They pick the sent messages and decide whether
    /// UseAsync sends a code. During SMS setup, _smsSent also gates the code field.
    /// </summary>
    bool _emailSent, _smsSent;
    /// <summary>
    /// The number typed during SMS setup. It is passed to both the send and the enable calls.
    /// </summary>
    string? _phone;
    /// <summary>
    /// Set once two factor has been enabled. While it is non-null the codes replace every other
    /// screen until the user confirms they saved them.
    /// </summary>
    IReadOnlyList<string>? _recoveryCodes;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Each helper adds small offsets to the sequence number it is given (up to +7 for
        // TextBox). Callers leave gaps of ten so the numbers within one frame never collide.
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(b => b.AddContent(0, L["Auth.SignIn"].Value)));
        builder.CloseComponent();

        builder.OpenElement(2, "section");
        builder.AddAttribute(3, "class", "app-login");

        builder.OpenComponent<SplashImage>(4);
        builder.AddComponentParameter(5, "Small", true);
        builder.CloseComponent();

        builder.OpenElement(6, "header");
        builder.AddAttribute(7, "class", "app-login-header");
        builder.OpenElement(8, "h1");
        builder.AddContent(9, L["App.Title"].Value);
        builder.CloseElement();
        builder.OpenComponent<LanguageSwitcher>(10);
        builder.CloseComponent();
        builder.CloseElement();

        // Recovery codes are checked first, so once _recoveryCodes is set they are shown whatever
        // Auth.PendingTwoFactor holds. The challenge comes next, so a second-factor step shows
        // even on a cloud address with no company.
        if (_recoveryCodes is { } codes)
        {
            Paragraph(builder, 20, "app-message", L["TwoFactor.RecoveryCodesHint"]);

            builder.OpenElement(30, "pre");
            builder.AddAttribute(31, "class", "app-recovery-codes");
            builder.AddContent(32, string.Join("\n", codes));
            builder.CloseElement();

            // Confirming only enters the app. The page keeps no other copy of the codes after
            // this.
            Button(builder, 40, "e-primary app-login-button", L["TwoFactor.CodesSaved"],
                onClick: EventCallback.Factory.Create<MouseEventArgs>(this, Enter));
        }
        else if (Auth.PendingTwoFactor is { } challenge)
        {
            // The challenge fields bind to the page's own fields, so the page itself serves as the
            // EditForm model.
            Form(builder, 50, this, EventCallback.Factory.Create<EditContext>(this, SubmitCodeAsync),
                b => RenderChallenge(b, challenge));
        }
        else if (_site is { Cloud: true, Company: null } site)
        {
            if (_reminder)
                Form(builder, 60, this, EventCallback.Factory.Create<EditContext>(this, RemindAsync), RenderReminder);
            else
                Form(builder, 70, this, EventCallback.Factory.Create<EditContext>(this, GoToCompany),
                    b => RenderCompanyAddress(b, site));
        }
        else
        {
            // OnSubmit runs without validation, so blank credentials still reach SignInAsync and
            // the server's answer decides.
            Form(builder, 80, _model, EventCallback.Factory.Create<EditContext>(this, SignInAsync), RenderSignIn);
        }

        builder.CloseElement();
    }

    void RenderChallenge(RenderTreeBuilder builder, TwoFactorChallengeDto challenge)
    {
        // In setup the account must turn two factor on before it can sign in. The screen moves
        // from picking a method, to what that method needs, to the code.
        if (challenge.Setup)
        {
            Paragraph(builder, 0, "app-message", L["TwoFactor.SetupRequired"]);

            if (_setupMethod is not { } setup)
            {
                // One button per allowed method, all sharing sequence 10 as repeated content does.
                // Email is disabled when the challenge carries no EmailHint, and the line below
                // explains why.
                foreach (var method in challenge.Allowed)
                {
                    Button(builder, 10, "app-login-button", L[$"TwoFactor.Setup.{method}"],
                        disabled: _busy || method == TwoFactorMethod.Email && challenge.EmailHint is null,
                        onClick: EventCallback.Factory.Create<MouseEventArgs>(this, () => StartSetupAsync(method)));
                }

                if (challenge.Allowed.Contains(TwoFactorMethod.Email) && challenge.EmailHint is null)
                    Paragraph(builder, 20, "app-message", L["TwoFactor.NoEmail"]);
            }
            else if (setup == TwoFactorMethod.Authenticator && _app is { } app)
            {
                Paragraph(builder, 30, "app-message", L["TwoFactor.ScanHint"]);

                builder.OpenElement(40, "img");
                builder.AddAttribute(41, "class", "app-qr");
                builder.AddAttribute(42, "src", app.QrDataUri);
                builder.AddAttribute(43, "alt", "QR");
                builder.CloseElement();

                builder.OpenElement(44, "p");
                builder.AddAttribute(45, "class", "app-message");
                builder.AddContent(46, L["TwoFactor.KeyHint"].Value);
                // The key is also printed as text beside the QR image, so it can be typed in by
                // hand.
                builder.AddContent(47, " ");
                builder.OpenElement(48, "code");
                builder.AddContent(49, app.Key);
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (setup == TwoFactorMethod.Email)
            {
                // StartSetupAsync sends the email before it sets _setupMethod, so by the time this
                // renders the code has already been requested.
                Paragraph(builder, 60, "app-message", L["TwoFactor.EmailSent", challenge.EmailHint ?? ""]);
            }
            else if (setup == TwoFactorMethod.Sms && !_smsSent)
            {
                Paragraph(builder, 70, "app-message", L["TwoFactor.PhoneHint"]);

                OpenField(builder, 80);
                TextBox(builder, 82, L["TwoFactor.Phone"], _phone, v => _phone = v, () => _phone,
                    autocomplete: AutoComplete.Off);
                builder.CloseElement();

                // With no number typed, the code goes to the one already on file.
                var sendText = string.IsNullOrWhiteSpace(_phone) && challenge.PhoneHint is { } onFile
                    ? L["TwoFactor.SendToCard", onFile]
                    : L["TwoFactor.SendCode"];

                // type "button" keeps this click from submitting the enclosing EditForm, which
                // would run SubmitCodeAsync. The button is disabled when nothing is typed and no
                // number is on file, since there would be nowhere to send to.
                Button(builder, 90, "e-primary app-login-button", sendText,
                    disabled: _busy || string.IsNullOrWhiteSpace(_phone) && challenge.PhoneHint is null,
                    type: "button",
                    onClick: EventCallback.Factory.Create<MouseEventArgs>(this, SendSmsAsync));
            }
            else if (setup == TwoFactorMethod.Sms)
            {
                // Names the number the code went to: the typed one if any, otherwise the one on
                // file.
                Paragraph(builder, 100, "app-message",
                    L["TwoFactor.SmsSent", !string.IsNullOrWhiteSpace(_phone) ? _phone : challenge.PhoneHint ?? ""]);
            }
        }
        else
        {
            // Any method not listed here, Authenticator included, gets the authenticator-app
            // prompt.
            var prompt = _method switch
            {
                TwoFactorMethod.Email => "TwoFactor.EnterEmailCode",
                TwoFactorMethod.Recovery => "TwoFactor.EnterRecoveryCode",
                TwoFactorMethod.Sms => "TwoFactor.EnterSmsCode",
                _ => "TwoFactor.EnterAppCode",
            };
            Paragraph(builder, 110, "app-message", L[prompt]);

            if (_method == TwoFactorMethod.Email)
                Paragraph(builder, 120, "app-message", _emailSent ? L["TwoFactor.EmailSent", challenge.EmailHint ?? ""] : "");
            else if (_method == TwoFactorMethod.Sms)
                Paragraph(builder, 130, "app-message", _smsSent ? L["TwoFactor.SmsSent", challenge.PhoneHint ?? ""] : "");
        }

        // CodeAsked is checked twice, once for the fields and once for the submit button, so the
        // error paragraph sits between them.
        if (CodeAsked(challenge))
        {
            OpenField(builder, 140);
            TextBox(builder, 142, L["TwoFactor.Code"], _code, v => _code = v, () => _code,
                autocomplete: AutoComplete.Off);
            builder.CloseElement();

            // With RememberDays zero or less the checkbox is hidden, and _remember stays false
            // unless it was ticked earlier.
            if (challenge.RememberDays > 0)
            {
                OpenField(builder, 150);
                builder.OpenComponent<SfCheckBox<bool>>(152);
                builder.AddComponentParameter(153, "Label", L["TwoFactor.Remember", challenge.RememberDays].Value);
                builder.AddComponentParameter(154, "Checked", _remember);
                builder.AddComponentParameter(155, "CheckedChanged", EventCallback.Factory.Create<bool>(this, v => _remember = v));
                builder.AddComponentParameter(156, "CheckedExpression", (Expression<Func<bool>>)(() => _remember));
                builder.CloseComponent();
                builder.CloseElement();
            }
        }

        Error(builder, 160);

        if (CodeAsked(challenge))
        {
            // Both labels submit to SubmitCodeAsync, which branches on challenge.Setup in the same
            // way.
            Button(builder, 170, "e-primary app-login-button", L[challenge.Setup ? "TwoFactor.Enable" : "Auth.SignIn"],
                disabled: _busy, type: "submit");
        }

        if (!challenge.Setup)
        {
            builder.OpenElement(180, "div");
            builder.AddAttribute(181, "class", "app-login-links");

            // Recovery is always offered along with the challenge's methods, and the method in use
            // is left out. Example: Methods [Authenticator, Email] with _method Authenticator
            // gives links for Email and Recovery.
            foreach (var method in challenge.Methods.Append(TwoFactorMethod.Recovery).Where(m => m != _method))
            {
                Link(builder, 182, L[$"TwoFactor.Use.{method}"],
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => UseAsync(method)));
            }

            if (_method == TwoFactorMethod.Email)
                Link(builder, 190, L["TwoFactor.SendAgain"], EventCallback.Factory.Create<MouseEventArgs>(this, SendEmailAsync));

            if (_method == TwoFactorMethod.Sms)
                Link(builder, 200, L["TwoFactor.SendAgain"], EventCallback.Factory.Create<MouseEventArgs>(this, SendSmsAsync));

            builder.CloseElement();
        }

        // Back hands the cancel to Auth. Because SignInAsync cleared the password, a return to the
        // credentials form needs it typed again.
        BackToSignIn(builder, 210, Back);
    }

    void RenderCompanyAddress(RenderTreeBuilder builder, SiteInfo site)
    {
        // With no Address in the site info the user is simply asked for one. With one, the message
        // quotes it.
        Paragraph(builder, 0, "app-message",
            site.Address is null ? L["Tenancy.EnterAddress"] : L["Tenancy.UnknownAddress", site.Address]);

        OpenField(builder, 10, "app-field app-company-address");
        TextBox(builder, 12, L["Tenancy.Address"], _address, v => _address = v, () => _address,
            autocomplete: AutoComplete.Off);
        // The domain is shown after the field so the user types only the label, although
        // GoToCompany also accepts the full host.
        builder.OpenElement(20, "span");
        builder.AddAttribute(21, "class", "app-company-domain");
        builder.AddContent(22, ".");
        builder.AddContent(23, site.Domain);
        builder.CloseElement();
        builder.CloseElement();

        Error(builder, 30);

        // There is no busy state here because GoToCompany makes no request.
        Button(builder, 40, "e-primary app-login-button", L["Tenancy.Go"], type: "submit");

        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "app-login-links");
        // Switches to the reminder form and clears any leftover error and confirmation, so that
        // form starts blank.
        Link(builder, 52, L["Tenancy.ForgotAddress"], EventCallback.Factory.Create<MouseEventArgs>(this, () =>
        {
            _reminder = true;
            _error = null;
            _reminderSent = false;
        }));
        builder.CloseElement();
    }

    void RenderReminder(RenderTreeBuilder builder)
    {
        Paragraph(builder, 0, "app-message", L["Tenancy.ReminderHint"]);

        OpenField(builder, 10);
        TextBox(builder, 12, L["Tenancy.Email"], _email, v => _email = v, () => _email, type: InputType.Email);
        builder.CloseElement();

        // role "status" marks the confirmation as a live status message, while errors use "alert".
        if (_reminderSent) Paragraph(builder, 20, "app-message", L["Tenancy.ReminderSent"], "status");

        Error(builder, 30);

        Button(builder, 40, "e-primary app-login-button", L["Tenancy.SendReminder"], disabled: _busy, type: "submit");

        // Going back only leaves the reminder form. The typed email is kept for a later return.
        BackToSignIn(builder, 50, () => { _reminder = false; });
    }

    void RenderSignIn(RenderTreeBuilder builder)
    {
        // On a company's own address, the company name is shown above the fields.
        if (_site?.Company is { } company) Paragraph(builder, 0, "app-company-name", company.Name);

        // With a single database the dropdown is hidden and the key preselected in
        // OnInitializedAsync is sent anyway. With none, Database stays null.
        if (_databases.Count > 1)
        {
            OpenField(builder, 10);
            builder.OpenComponent<SfDropDownList<string, DatabaseInfo>>(12);
            builder.AddComponentParameter(13, "DataSource", _databases);
            builder.AddComponentParameter(14, "Placeholder", L["Auth.Database"].Value);
            builder.AddComponentParameter(15, "FloatLabelType", FloatLabelType.Always);
            builder.AddComponentParameter(16, "Value", _model.Database);
            builder.AddComponentParameter(17, "ValueChanged", EventCallback.Factory.Create<string?>(this, v => _model.Database = v));
            builder.AddComponentParameter(18, "ValueExpression", (Expression<Func<string?>>)(() => _model.Database));
            builder.AddComponentParameter(19, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenComponent<DropDownListFieldSettings>(0);
                // Maps the list onto DatabaseInfo's Key and Name, so the bound value is the
                // database key.
                b.AddComponentParameter(1, "Value", "Key");
                b.AddComponentParameter(2, "Text", "Name");
                b.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        OpenField(builder, 20);
        // A null from the text box becomes "", which keeps the non-nullable credential properties
        // non-null.
        TextBox(builder, 22, L["Auth.UserName"], _model.UserName, v => _model.UserName = v ?? "", () => _model.UserName);
        builder.CloseElement();

        OpenField(builder, 30);
        TextBox(builder, 32, L["Auth.Password"], _model.Password, v => _model.Password = v ?? "", () => _model.Password,
            type: InputType.Password);
        builder.CloseElement();

        Error(builder, 40);

        Button(builder, 50, "e-primary app-login-button", L["Auth.SignIn"], disabled: _busy, type: "submit");
    }

    /// <summary>
    /// Wraps content in an EditForm. The EditContext passed to ChildContent is ignored because the
    /// fields bind to page state directly.
    /// </summary>
    static void Form(RenderTreeBuilder builder, int seq, object model, EventCallback<EditContext> onSubmit, RenderFragment content)
    {
        builder.OpenComponent<EditForm>(seq);
        builder.AddComponentParameter(seq + 1, "Model", model);
        builder.AddComponentParameter(seq + 2, "OnSubmit", onSubmit);
        builder.AddComponentParameter(seq + 3, "ChildContent", (RenderFragment<EditContext>)(_ => content));
        builder.CloseComponent();
    }

    /// <summary>
    /// The role attribute is added only when asked for; skipping its sequence number is allowed.
    /// </summary>
    static void Paragraph(RenderTreeBuilder builder, int seq, string cssClass, string? text, string? role = null)
    {
        builder.OpenElement(seq, "p");
        builder.AddAttribute(seq + 1, "class", cssClass);
        if (role is not null) builder.AddAttribute(seq + 2, "role", role);
        builder.AddContent(seq + 3, text);
        builder.CloseElement();
    }

    /// <summary>
    /// At most one error paragraph per screen, and only while _error is set.
    /// </summary>
    void Error(RenderTreeBuilder builder, int seq)
    {
        if (_error is not null) Paragraph(builder, seq, "app-error", _error, "alert");
    }

    static void OpenField(RenderTreeBuilder builder, int seq, string cssClass = "app-field")
    {
        builder.OpenElement(seq, "div");
        builder.AddAttribute(seq + 1, "class", cssClass);
    }

    /// <summary>
    /// Type and Autocomplete are set only when given, so the component keeps its own defaults
    /// otherwise. ValueChanged goes through an EventCallback on this page, so each edit re-renders
    /// it.
    /// </summary>
    void TextBox(RenderTreeBuilder builder, int seq, string placeholder, string? value, Action<string?> set,
        Expression<Func<string?>> bind, InputType? type = null, AutoComplete? autocomplete = null)
    {
        builder.OpenComponent<SfTextBox>(seq);
        builder.AddComponentParameter(seq + 1, "Placeholder", placeholder);
        builder.AddComponentParameter(seq + 2, "FloatLabelType", FloatLabelType.Always);
        if (type is not null) builder.AddComponentParameter(seq + 3, "Type", type.Value);
        if (autocomplete is not null) builder.AddComponentParameter(seq + 4, "Autocomplete", autocomplete.Value);
        builder.AddComponentParameter(seq + 5, "Value", value);
        builder.AddComponentParameter(seq + 6, "ValueChanged", EventCallback.Factory.Create<string?>(this, set));
        builder.AddComponentParameter(seq + 7, "ValueExpression", bind);
        builder.CloseComponent();
    }

    /// <summary>
    /// A null disabled, type or onClick leaves that parameter unset rather than passing false or an
    /// empty handler.
    /// </summary>
    static void Button(RenderTreeBuilder builder, int seq, string cssClass, string text, bool? disabled = null,
        string? type = null, EventCallback<MouseEventArgs>? onClick = null)
    {
        builder.OpenComponent<SfButton>(seq);
        builder.AddComponentParameter(seq + 1, "CssClass", cssClass);
        if (disabled is not null) builder.AddComponentParameter(seq + 2, "Disabled", disabled.Value);
        if (type is not null) builder.AddComponentParameter(seq + 3, "type", type);
        if (onClick is not null) builder.AddComponentParameter(seq + 4, "OnClick", onClick.Value);
        builder.AddComponentParameter(seq + 5, "ChildContent", (RenderFragment)(b => b.AddContent(0, text)));
        builder.CloseComponent();
    }

    static void Link(RenderTreeBuilder builder, int seq, string text, EventCallback<MouseEventArgs> onClick)
    {
        builder.OpenElement(seq, "a");
        // The empty href keeps the element a focusable link, and preventDefault stops the browser
        // from following it, so only the callback runs.
        builder.AddAttribute(seq + 1, "href", "");
        builder.AddAttribute(seq + 2, "onclick", onClick);
        builder.AddEventPreventDefaultAttribute(seq + 3, "onclick", true);
        builder.AddContent(seq + 4, text);
        builder.CloseElement();
    }

    /// <summary>
    /// Takes the action to run, so the challenge screen can cancel the challenge and the reminder
    /// form can just close.
    /// </summary>
    void BackToSignIn(RenderTreeBuilder builder, int seq, Action back)
    {
        builder.OpenElement(seq, "p");
        builder.AddAttribute(seq + 1, "class", "app-message");
        Link(builder, seq + 2, L["Operator.BackToSignIn"], EventCallback.Factory.Create<MouseEventArgs>(this, back));
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Auth is initialized before Auth.User or the pending challenge is read below.
        await Auth.InitializeAsync();

        var query = System.Web.HttpUtility.ParseQueryString(new Uri(Navigation.Uri).Query);

        // Sent here by another service with a sign-in to redeem, and the database to use. Redeem it and
        // go on — failing just brings the form back, which is still a working login.
        if (query["service"] is { Length: > 0 } service)
        {
            try
            {
                var failed = await Auth.ServiceSignInAsync(service, query["db"], Culture.Current.TwoLetterISOLanguageName);
                // Returning here skips both the signed-in redirect and the site loading below.
                if (failed is null) { Enter(); return; }
                _error = failed.Message;
            }
            catch (HttpRequestException) { _error = L["Error.network"]; }
        }

        // Already signed in (navigating back here): don't show the form over a live session.
        if (Auth.User is not null) { Navigation.NavigateTo("", forceLoad: false, replace: false); return; }

        try
        {
            _site = await Auth.GetSiteAsync();
            var databases = await Auth.GetDatabasesAsync();
            _databases = [.. databases];
            var last = await Auth.GetLastDatabaseAsync();
            // Picks the last used database if it is still listed, otherwise the first, otherwise
            // null. Example: databases [a, b] and last "c" gives "a".
            _model.Database = _databases.Any(d => d.Key == last) ? last : _databases.FirstOrDefault()?.Key;
        }
        catch (HttpRequestException) { _error = L["Error.network"]; }
    }

    async Task SignInAsync()
    {
        _busy = true;
        _error = null;

        try
        {
            var failed = await Auth.SignInAsync(_model.UserName, _model.Password, Culture.Current.TwoLetterISOLanguageName, _model.Database);
            // On failure the typed password is kept so the user can correct it.
            if (failed is not null) { _error = failed.Message; return; }

            // The password was right but this account has two factor turned on — ask for the code.
            if (Auth.PendingTwoFactor is { } challenge)
            {
                // Clears everything a previous challenge may have left, so a new challenge starts
                // from the method picker or a fresh code.
                _model.Password = "";
                _code = null;
                _setupMethod = null;
                _app = null;
                _emailSent = false;
                _smsSent = false;
                _phone = null;
                // The first method the challenge lists becomes the one asked for.
                _method = challenge.Methods.FirstOrDefault();

                // Outside setup, an emailed or texted code goes out right away.
                if (!challenge.Setup && _method == TwoFactorMethod.Email) await SendEmailAsync();
                else if (!challenge.Setup && _method == TwoFactorMethod.Sms) await SendSmsAsync();
                return;
            }

            // No failure and no challenge means the sign-in is complete.
            Enter();
        }
        catch (HttpRequestException) { _error = L["Error.network"]; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Sends the browser to the typed company's own address on the site's domain. Only lowercase
    /// letters, digits and hyphens are accepted; a typed address that already ends in the domain is
    /// cut back to its label.
    /// </summary>
    void GoToCompany()
    {
        // Example: a label typed in capitals with the domain and a trailing dot after it is
        // trimmed and lowercased, loses the dot, and is then cut back to the bare lowercase label.
        var label = (_address ?? "").Trim().ToLowerInvariant().TrimEnd('.');

        if (_site?.Domain is { } domain && label.EndsWith("." + domain, StringComparison.Ordinal))
            label = label[..^(domain.Length + 1)];

        // An empty label, or one with an underscore, space or inner dot left over (a sub-label
        // before the domain), is rejected.
        if (label.Length == 0 || label.Any(c => !(char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c == '-')))
        { _error = L["Error.company_address_invalid"]; return; }

        var uri = new Uri(Navigation.BaseUri);
        // The port is kept only when it is not the scheme's default, such as a local port while
        // developing.
        var port = uri.IsDefaultPort ? "" : ":" + uri.Port;

        // A full navigation: the address leads to another app, not another route of this one.
        Navigation.NavigateTo($"{uri.Scheme}://{label}.{_site!.Domain}{port}/login", forceLoad: true);
    }

    /// <summary>Asks the server to email the company addresses linked to the typed email.</summary>
    async Task RemindAsync()
    {
        // A blank email returns quietly, without an error or a busy state.
        if (string.IsNullOrWhiteSpace(_email)) return;

        _busy = true;
        _error = null;

        try
        {
            var failed = await Auth.RemindAddressAsync(_email ?? "", Culture.Current.TwoLetterISOLanguageName);
            _error = failed?.Message;

            // The same wording either way, so the screen says nothing about whether something matched.
            _reminderSent = failed is null;
        }
        catch (HttpRequestException) { _error = L["Error.network"]; }
        finally { _busy = false; }
    }

    /// <summary>
    /// forceLoad reloads the app from its root, so everything starts again under the new session.
    /// </summary>
    void Enter() => Navigation.NavigateTo("", forceLoad: true);

    void Back()
    {
        // What shows next depends on what Auth.PendingTwoFactor holds after the cancel.
        Auth.CancelTwoFactor();
        _error = null;
    }

    /// <summary>Switching to an emailed or texted code sends one if none went out yet.</summary>
    async Task UseAsync(TwoFactorMethod method)
    {
        // A code typed for one method does not apply to another, so it is cleared.
        _method = method;
        _code = null;
        _error = null;

        // Switching back and forth does not resend. The Send again link is the way to ask for
        // another code.
        if (method == TwoFactorMethod.Email && !_emailSent) await SendEmailAsync();
        else if (method == TwoFactorMethod.Sms && !_smsSent) await SendSmsAsync();
    }

    /// <summary>
    /// During setup the code field shows only once a method is picked, and for text messages only
    /// once the code has been sent.
    /// </summary>
    bool CodeAsked(TwoFactorChallengeDto challenge) =>
        !challenge.Setup || (_setupMethod is { } setup && (setup != TwoFactorMethod.Sms || _smsSent));

    /// <summary>The typed number is only passed during setup.</summary>
    async Task SendSmsAsync()
    {
        _busy = true;

        try
        {
            // Outside setup no number is passed, even if one was typed earlier.
            var failed = await Auth.SendTwoFactorSmsAsync(Auth.PendingTwoFactor?.Setup == true ? _phone : null);
            _error = failed?.Message;
            // Once any send has succeeded, a failed resend keeps _smsSent true. The code field and
            // sent message stay, with the error added.
            _smsSent = failed is null || _smsSent;
        }
        catch (HttpRequestException) { _error = L["Error.network"]; }
        finally { _busy = false; }
    }

    async Task SendEmailAsync()
    {
        _busy = true;

        try
        {
            var failed = await Auth.SendTwoFactorEmailAsync();
            _error = failed?.Message;
            // Unlike SMS, a failed resend sets _emailSent back to false, which hides the sent
            // message.
            _emailSent = failed is null;
        }
        catch (HttpRequestException) { _error = L["Error.network"]; }
        finally { _busy = false; }
    }

    async Task StartSetupAsync(TwoFactorMethod method)
    {
        _busy = true;
        _error = null;

        try
        {
            // SMS makes no call here. It only becomes the setup method, and the phone step then
            // sends the code.
            if (method == TwoFactorMethod.Authenticator)
            {
                var (setup, failed) = await Auth.StartTwoFactorAppAsync();
                _error = failed?.Message;
                _app = setup;
            }
            else if (method == TwoFactorMethod.Email)
            {
                // Enabling by email requires owning the mailbox, so the code goes out now.
                var failed = await Auth.SendTwoFactorEmailAsync();
                _error = failed?.Message;
            }

            // Set only on success, so after a failure the method picker shows again with the
            // error.
            if (_error is null) _setupMethod = method;
        }
        catch (HttpRequestException) { _error = L["Error.network"]; }
        finally { _busy = false; }
    }

    async Task SubmitCodeAsync()
    {
        // A blank code, or no challenge left to answer, returns without touching _busy or _error.
        if (string.IsNullOrWhiteSpace(_code) || Auth.PendingTwoFactor is not { } challenge) return;

        _busy = true;
        _error = null;

        try
        {
            if (challenge.Setup)
            {
                // The submit button only renders once _setupMethod is set (see CodeAsked), so the
                // value is there when this runs.
                var (codes, failed) = await Auth.EnableTwoFactorAsync(_setupMethod!.Value, _code, _remember, _phone);
                _error = failed?.Message;
                // On success the codes take over the page. Otherwise the challenge stays on screen
                // with the error.
                _recoveryCodes = codes;
            }
            else
            {
                var failed = await Auth.CompleteTwoFactorAsync(_method, _code, _remember);
                // A correct code enters the app at once, skipping the finally's re-render of this
                // page.
                if (failed is null) { Enter(); return; }

                _error = failed.Message;

                // The challenge is gone server-side, so there is nothing left to answer: back to the form.
                if (failed.Code == "two_factor_challenge_expired") Auth.CancelTwoFactor();
            }
        }
        catch (HttpRequestException) { _error = L["Error.network"]; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Backs the credentials form. UserName and Password start as "" and the setters keep them
    /// non-null.
    /// </summary>
    sealed class Credentials
    {
        public string? Database { get; set; }
        public string UserName { get; set; } = "";
        public string Password { get; set; } = "";
    }
}
