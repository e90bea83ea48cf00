/*
 * Builds the signed-in user's account dialog as a modal Syncfusion dialog whose render tree is
 * written by hand, with three fieldsets: profile (name and phone), password, and two-factor
 * sign-in. OpenAsync resets all transient state, copies the profile from AuthService, shows the
 * dialog and loads the two-factor status. Profile actions run through ProfileAsync, which records
 * failures in _profileError, re-reads the user record and then reloads the status. Two-factor
 * actions run through RunAsync, which records failures in _error. The two-factor fieldset shows
 * exactly one view, chosen in this order: loading text, recovery codes, a setup step, or the list
 * of methods.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Popups;
using PrileNix.Client.Services;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Users;

namespace PrileNix.Client.Layout;

/// <summary>
/// The signed-in user's own account settings. Two-factor authentication is always available
/// — there is no "is it enabled?" gate; the user decides, within what the organization
/// allows — and changing the password lives in the same place. Opening it starts over: every
/// step restarts from the organization's policy, which is loaded from the server each time.
/// </summary>
public class AccountDialog : ComponentBase
{
    /// <summary>
    /// Bound to the dialog's Visible parameter; the VisibleChanged callback writes it back, so
    /// closing with the close icon also sets it to false.
    /// </summary>
    private bool _open;
    /// <summary>
    /// Shared by ProfileAsync and RunAsync and passed as the disabled flag to most buttons, so they
    /// are greyed out while a request is running.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Stays null until the first status request succeeds; while it is null the two-factor fieldset
    /// shows only the loading text.
    /// </summary>
    private TwoFactorStatusDto? _status;

    // The method currently being switched on, if any. Null is the normal state of the panel:
    // the methods and buttons.
    private TwoFactorMethod? _setup;
    /// <summary>
    /// The authenticator setup returned by the server (QR data URI and key); StartAsync assigns it
    /// before setting _setup, so it is present when the authenticator step renders.
    /// </summary>
    private AuthenticatorSetupDto? _app;
    /// <summary>
    /// Recovery codes to show; whenever this is non-null it takes precedence over the setup step
    /// and the method list.
    /// </summary>
    private IReadOnlyList<string>? _codes;
    /// <summary>
    /// The code typed during a setup step and sent by ConfirmAsync; StartAsync clears it so an
    /// earlier attempt's code is not reused.
    /// </summary>
    private string? _code;

    /// <summary>
    /// The phone number entered for SMS sign-in codes. The saved number is shown only as a hint,
    /// so a different one can be entered here.
    /// </summary>
    private string? _phone;

    /// <summary>True once an SMS code has been sent, so the wording of the step can change.</summary>
    private bool _smsSent;

    /// <summary>
    /// Supplies the current user when the dialog opens and is told about profile changes through
    /// ProfileChanged.
    /// </summary>
    [Inject] private AuthService Auth { get; set; } = default!;
    [Inject] private ApiClient Api { get; set; } = default!;
    [Inject] private IStringLocalizer L { get; set; } = default!;
    /// <summary>
    /// Invoked by ChangePasswordAsync after the dialog has hidden itself.
    /// </summary>
    [Parameter] public EventCallback OnChangePassword { get; set; }

    // The signed-in user's own profile — first/last name and the phone number — taken when the
    // dialog opens. Editing it changes only this user's record.
    private UserInfo? _me;
    /// <summary>
    /// Edit buffers for the name fields, seeded from the user record in OpenAsync; they are only
    /// sent to the server by SaveNameAsync.
    /// </summary>
    private string? _firstName;
    private string? _lastName;
    /// <summary>
    /// A new phone number typed into the profile section; cleared only after its code was sent
    /// successfully.
    /// </summary>
    private string? _newPhone;
    private string? _phoneCode;
    /// <summary>
    /// Kept apart from _error so the profile fieldset and the two-factor fieldset each show their
    /// own failure.
    /// </summary>
    private string? _profileError;
    private bool _askForName;

    /// <summary>
    /// Takes the profile from the signed-in user and re-reads the two-factor status from the
    /// server, so every step of setup starts from the current policy rather than whatever the
    /// page had loaded last. An earlier step left over from a previous opening is cleared, with
    /// every code and phone number.
    /// </summary>
    public async Task OpenAsync(bool askForName = false)
    {
        _setup = null;
        _app = null;
        _codes = null;
        _code = null;
        _password = null;
        _error = null;
        _phone = null;
        _smsSent = false;
        _newPhone = null;
        _phoneCode = null;
        _profileError = null;
        // Only shows the missing-name badge; it is cleared after a successful save, not by typing
        // a name.
        _askForName = askForName;

        // When Auth.User is null, both name fields start empty and RenderProfile leaves out the
        // phone section.
        _me = Auth.User;
        _firstName = _me?.FirstName;
        _lastName = _me?.LastName;

        // The first render happens before the await, so the dialog appears at once with the
        // loading text; the second render shows the loaded status.
        _open = true;
        StateHasChanged();
        await LoadAsync();
        StateHasChanged();
    }

    /// <summary>Saves the new first and last name. The panel stays open.</summary>
    private Task SaveNameAsync()
        => ProfileAsync(async () =>
        {
            await Api.PutAsync("api/auth/me/profile",
                new SaveOwnProfileRequest { FirstName = _firstName, LastName = _lastName });
            // Reached only when PutAsync returns; an ApiException skips this line and leaves the
            // badge in place.
            _askForName = false;
        });

    /// <summary>Sends a confirmation code to the entered (or pending) phone — the first step of adding one.</summary>
    private Task SendPhoneCodeAsync(string? phone)
        => ProfileAsync(async () =>
        {
            await Api.PostAsync("api/auth/me/phone", new SetOwnPhoneRequest { Phone = phone });
            // Cleared only after success, so a failed send keeps the typed number for another try.
            _newPhone = null;
        });

    /// <summary>Confirms the phone with the code that was sent to it.</summary>
    private Task ConfirmPhoneAsync()
        => ProfileAsync(async () =>
        {
            await Api.PostAsync("api/auth/me/phone/confirm", new ConfirmOwnPhoneRequest { Code = _phoneCode });
            // Same rule as above: the code stays in the box when confirmation fails.
            _phoneCode = null;
        });

    /// <summary>Removes the user's phone number. The panel stays open.</summary>
    private Task RemovePhoneAsync() => ProfileAsync(() => Api.DeleteAsync("api/auth/me/phone"));

    /// <summary>Runs a profile change, re-reads the user's record so the rest of the app tracks it.</summary>
    private async Task ProfileAsync(Func<Task> action)
    {
        // Mirrors RunAsync but reports failures in _profileError, so profile errors appear beside
        // the profile fields.
        _busy = true;
        _profileError = null;
        try
        {
            await action();
            // Inside the try, so the record is re-read only after the action succeeded; a failing
            // re-read is reported in _profileError as well.
            _me = await Api.GetAsync<UserInfo>("api/auth/me");
            Auth.ProfileChanged(_me);
        }
        catch (ApiException e) { _profileError = e.Message; }
        finally { _busy = false; }

        // A phone change can affect SMS sign-in, so the two-factor status is re-read.
        await LoadAsync();
    }

    /// <summary>
    /// Maps a method to its enabled flag. Every value other than Authenticator and Email, Sms
    /// included, reads SmsEnabled.
    /// </summary>
    private static bool Has(TwoFactorStatusDto s, TwoFactorMethod method) => method switch
    {
        TwoFactorMethod.Authenticator => s.AppEnabled,
        TwoFactorMethod.Email => s.EmailEnabled,
        _ => s.SmsEnabled
    };

    /// <summary>
    /// Runs through RunAsync, so it clears _error before loading. A failed request leaves the
    /// previous _status in place, because the assignment happens only after the await returns.
    /// </summary>
    private async Task LoadAsync()
    {
        // Re-read the status — most importantly the organization's policy, which decides what
        // is offered.
        await RunAsync(async () => { _status = await Api.GetAsync<TwoFactorStatusDto>("api/auth/me/2fa"); });
    }

    /// <summary>Closes the dialog and hands changing the password to the parent.</summary>
    private async Task ChangePasswordAsync()
    {
        // The dialog is hidden before the parent's handler runs and is not reopened here.
        _open = false;
        await OnChangePassword.InvokeAsync();
    }

    /// <summary>Starts turning a method on: the authenticator app's setup from the server, or an email with a code.</summary>
    private Task StartAsync(TwoFactorMethod method) => RunAsync(async () =>
    {
        _code = null;
        // Only the authenticator and email methods contact the server when setup starts; for SMS
        // the code is sent later by SendSmsAsync, once a number is chosen.
        if (method == TwoFactorMethod.Authenticator)
            _app = await Api.PostAsync<AuthenticatorSetupDto>("api/auth/me/2fa/app");
        else if (method == TwoFactorMethod.Email)
            await Api.PostAsync("api/auth/me/2fa/email");

        _phone = null;
        _smsSent = false;
        // Set last, so when the server call throws, the panel stays on the method list and shows
        // _error.
        _setup = method;
    });

    /// <summary>Sends an SMS code to the phone entered in the dialog, or to the saved number when none is entered.</summary>
    private Task SendSmsAsync() => RunAsync(async () =>
    {
        await Api.PostAsync("api/auth/me/2fa/sms", new TwoFactorPhoneRequest { Phone = _phone });
        // Set only after the send succeeds; it switches RenderSetup from choosing a phone to
        // entering the code.
        _smsSent = true;
    });

    /// <summary>
    /// Picks the confirm endpoint from _setup and attaches the phone only for SMS. Example: _setup
    /// Email posts to api/auth/me/2fa/email/confirm with Phone null.
    /// </summary>
    private Task ConfirmAsync() => RunAsync(async () =>
    {
        var result = await Api.PostAsync<TwoFactorEnabledDto>(_setup switch
        {
            TwoFactorMethod.Authenticator => "api/auth/me/2fa/app/confirm",
            TwoFactorMethod.Email => "api/auth/me/2fa/email/confirm",
            _ => "api/auth/me/2fa/sms/confirm"
        }, new TwoFactorCodeRequest { Code = _code, Phone = _setup == TwoFactorMethod.Sms ? _phone : null });

        _setup = null;
        // An empty list becomes null, so the panel returns to the method list instead of showing
        // an empty codes block; a non-empty list opens the codes view.
        _codes = result.RecoveryCodes.Count > 0 ? result.RecoveryCodes : null;
        // Reloads the status so the method list shows the newly enabled method.
        await LoadAsync();
    });

    private Task NewCodesAsync() => RunAsync(async () =>
    {
        var result = await Api.PostAsync<TwoFactorEnabledDto>("api/auth/me/2fa/recovery-codes");
        // Assigned as returned, even when empty; RenderTwoFactor shows the codes view whenever
        // this is non-null.
        _codes = result.RecoveryCodes;
    });

    private async Task DoneCodesAsync()
    {
        // Clearing the codes hands the panel back to the method list, which is then refreshed.
        _codes = null;
        await LoadAsync();
    }

    /// <summary>
    /// The password confirming that two-factor is switched off; it is kept after a failed attempt
    /// and cleared after success or when the dialog opens.
    /// </summary>
    private string? _password;
    /// <summary>
    /// Shown at the bottom of the two-factor fieldset, below whichever view is active.
    /// </summary>
    private string? _error;

    /// <summary>
    /// Switches two-factor authentication off, within what the organization allows — a sign-in
    /// code stops being another step.
    /// </summary>
    private Task DisableAsync() => RunAsync(async () =>
    {
        // A rejected password surfaces as an ApiException in _error, and the typed password stays
        // in its box.
        await Api.PostAsync("api/auth/me/2fa/disable", new DisableTwoFactorRequest { Password = _password });
        _password = null;
        await LoadAsync();
    });

    /// <summary>Forgets one device, or every one, so it asks for a code when it next signs in.</summary>
    private Task ForgetAsync(Guid? id) => RunAsync(async () =>
    {
        // A null id targets the collection endpoint and forgets all devices; a given id is
        // appended to the path, for example api/auth/me/2fa/devices/{id}.
        await Api.DeleteAsync(id is { } d ? $"api/auth/me/2fa/devices/{d}" : "api/auth/me/2fa/devices");
        await LoadAsync();
    });

    /// <summary>
    /// Only ApiException is turned into _error; _busy is reset in finally in every case.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        _busy = true;
        _error = null;
        try
        {
            await action();
        }
        catch (ApiException e)
        {
            _error = e.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Sequence numbers are fixed literals at each call site, so the diff can match the frames
    /// between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SfDialog>(0);
        builder.AddComponentParameter(1, "IsModal", true);
        builder.AddComponentParameter(2, "Width", "560px");
        builder.AddComponentParameter(3, "ShowCloseIcon", true);
        builder.AddComponentParameter(4, "Visible", _open);
        // Keeps _open in step when the dialog closes itself, for example through the close icon.
        builder.AddComponentParameter(5, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => _open = value));
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(dialog =>
        {
            dialog.OpenComponent<DialogTemplates>(0);
            dialog.AddComponentParameter(1, "Header", (RenderFragment)(header => header.AddContent(0, L["Account.Title"].Value)));
            // The content is the method group RenderContent, so every render of the dialog
            // rebuilds all three fieldsets from the current fields.
            dialog.AddComponentParameter(2, "Content", (RenderFragment)RenderContent);
            dialog.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder b)
    {
        // Each fieldset gets its own region sequence (0, 1, 2), so their inner numbers can
        // overlap.
        RenderProfile(b, 0);
        RenderPassword(b, 1);
        RenderTwoFactor(b, 2);
    }

    private void RenderProfile(RenderTreeBuilder b, int sequence)
    {
        // OpenRegion gives the helper its own sequence space, so its children start again at 0
        // without clashing with the caller's numbers.
        b.OpenRegion(sequence);
        b.OpenElement(0, "fieldset");
        b.AddAttribute(1, "class", "app-fieldset");
        Element(b, 2, "legend", L["Profile.Title"]);
        if (_askForName)
        {
            b.OpenElement(3, "p");
            b.AddAttribute(4, "class", "app-message");
            Element(b, 5, "span", L["Profile.NameMissing"], "app-badge app-badge-warning");
            b.CloseElement();
        }

        b.OpenElement(6, "div");
        b.AddAttribute(7, "class", "app-form-columns");
        // Each field receives its value, a setter for ValueChanged and an expression for
        // ValueExpression, which the SfTextBox receives.
        NameField(b, 8, L["Users.FirstName"], _firstName, value => _firstName = value, () => _firstName);
        NameField(b, 9, L["Users.LastName"], _lastName, value => _lastName = value, () => _lastName);
        b.CloseElement();
        // Save stays disabled while busy or while UserNames.Missing returns true for the two typed
        // names.
        Button(b, 10, L["Common.Save"], SaveNameAsync, "e-small e-primary",
            _busy || UserNames.Missing(_firstName, _lastName));

        Element(b, 11, "h4", L["Users.Phone"]);
        // The phone section needs a user record; without one only the heading is shown.
        if (_me is { } me)
            RenderPhone(b, 12, me);

        if (_profileError != null)
            Error(b, 13, _profileError);
        b.CloseElement();
        b.CloseRegion();
    }

    private void NameField(RenderTreeBuilder b, int sequence, string label, string? value,
        Action<string> onChange, Expression<Func<string?>> valueExpression)
    {
        b.OpenRegion(sequence);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "app-field");
        b.OpenElement(2, "label");
        b.AddAttribute(3, "class", "app-label");
        b.AddContent(4, label);
        b.AddContent(5, " *");
        b.CloseElement();
        TextBox(b, 6, value, onChange, valueExpression);
        b.CloseElement();
        b.CloseRegion();
    }

    private void RenderPhone(RenderTreeBuilder b, int sequence, UserInfo me)
    {
        b.OpenRegion(sequence);
        b.OpenElement(0, "p");
        b.AddAttribute(1, "class", "app-message");
        // A null or empty phone shows the no-phone text; otherwise the formatted number, its
        // confirmed or unconfirmed badge and a remove button.
        if (string.IsNullOrEmpty(me.Phone))
        {
            b.AddContent(2, L["Profile.NoPhone"].Value);
        }
        else
        {
            b.AddContent(3, UserNames.Phone(me.Phone));
            Element(b, 4, "span", L[me.PhoneConfirmed ? "Users.PhoneConfirmed" : "Users.PhoneNotConfirmed"],
                "app-badge " + (me.PhoneConfirmed ? "app-badge-success" : "app-badge-warning"));
            Button(b, 5, null, RemovePhoneAsync, "e-small e-flat", _busy, "e-icons e-trash", L["Profile.RemovePhone"]);
        }
        b.CloseElement();

        // A number still awaiting confirmation is shown on its own line.
        if (me.PendingPhone is { } pending)
            Element(b, 6, "p", L["Users.PendingPhone", UserNames.Phone(pending)], "app-message");

        var unconfirmed = !string.IsNullOrEmpty(me.Phone) && !me.PhoneConfirmed;
        // The confirm row appears when a pending number exists or when the saved number is
        // unconfirmed.
        if (me.PendingPhone != null || unconfirmed)
        {
            b.OpenElement(7, "div");
            b.AddAttribute(8, "class", "app-inline");
            TextBox(b, 9, _phoneCode, value => _phoneCode = value, () => _phoneCode, L["TwoFactor.Code"], "140px");
            Button(b, 10, L["Profile.ConfirmPhone"], ConfirmPhoneAsync, "e-small e-primary",
                _busy || string.IsNullOrWhiteSpace(_phoneCode));
            // Resending goes to the saved number only when nothing is pending. Example: Phone set,
            // PhoneConfirmed false, PendingPhone null gives a code box, Confirm, and Send code for
            // the saved number.
            if (unconfirmed && me.PendingPhone == null)
                Button(b, 11, L["TwoFactor.SendCode"], () => SendPhoneCodeAsync(me.Phone), "e-small e-flat", _busy);
            b.CloseElement();
        }

        // The row for entering a new number is shown whatever state the current phone is in.
        b.OpenElement(12, "div");
        b.AddAttribute(13, "class", "app-inline");
        TextBox(b, 14, _newPhone, value => _newPhone = value, () => _newPhone, L["Profile.NewPhone"], "200px");
        Button(b, 15, L["TwoFactor.SendCode"], () => SendPhoneCodeAsync(_newPhone), "e-small",
            _busy || string.IsNullOrWhiteSpace(_newPhone));
        b.CloseElement();
        Element(b, 16, "div", L["Profile.PhoneHint"], "app-message");
        b.CloseRegion();
    }

    private void RenderPassword(RenderTreeBuilder b, int sequence)
    {
        b.OpenRegion(sequence);
        b.OpenElement(0, "fieldset");
        b.AddAttribute(1, "class", "app-fieldset");
        Element(b, 2, "legend", L["Auth.Password"]);
        Button(b, 3, L["Auth.ChangePassword"], ChangePasswordAsync);
        b.CloseElement();
        b.CloseRegion();
    }

    private void RenderTwoFactor(RenderTreeBuilder b, int sequence)
    {
        b.OpenRegion(sequence);
        b.OpenElement(0, "fieldset");
        b.AddAttribute(1, "class", "app-fieldset");
        Element(b, 2, "legend", L["TwoFactor.Title"]);
        // Order decides the view: no status means loading; codes beat setup; setup beats the
        // method list.
        if (_status is not { } s)
            Element(b, 3, "p", L["Common.Loading"], "app-message");
        else if (_codes is { } codes)
            RenderCodes(b, 4, codes);
        else if (_setup is { } method)
            RenderSetup(b, 5, s, method);
        else
            RenderMethods(b, 6, s);

        if (_error != null)
            Error(b, 7, _error);
        b.CloseElement();
        b.CloseRegion();
    }

    private void RenderCodes(RenderTreeBuilder b, int sequence, IReadOnlyList<string> codes)
    {
        b.OpenRegion(sequence);
        Element(b, 0, "p", L["TwoFactor.RecoveryCodesHint"], "app-message");
        // Codes are joined with newlines inside a pre element, one per line.
        Element(b, 1, "pre", string.Join("\n", codes), "app-recovery-codes");
        Button(b, 2, L["TwoFactor.CodesSaved"], DoneCodesAsync, "e-primary");
        b.CloseRegion();
    }

    private void RenderSetup(RenderTreeBuilder b, int sequence, TwoFactorStatusDto s, TwoFactorMethod method)
    {
        b.OpenRegion(sequence);
        // Shows the QR image from the data URI and the key as text for manual entry.
        if (method == TwoFactorMethod.Authenticator && _app is { } app)
        {
            Element(b, 0, "p", L["TwoFactor.ScanHint"], "app-message");
            b.OpenElement(1, "img");
            b.AddAttribute(2, "class", "app-qr");
            b.AddAttribute(3, "src", app.QrDataUri);
            b.AddAttribute(4, "alt", "QR");
            b.CloseElement();
            b.OpenElement(5, "p");
            b.AddAttribute(6, "class", "app-message");
            b.AddContent(7, L["TwoFactor.KeyHint"].Value);
            b.AddContent(8, " ");
            b.OpenElement(9, "code");
            b.AddContent(10, app.Key);
            b.CloseElement();
            b.CloseElement();
        }
        else if (method == TwoFactorMethod.Email)
        {
            // An absent email address becomes an empty format argument.
            Element(b, 11, "p", L["TwoFactor.EmailSent", s.Email ?? ""], "app-message");
        }
        else if (_smsSent)
        {
            // Names the typed number if there is one, otherwise the saved number's hint.
            Element(b, 12, "p", L["TwoFactor.SmsSent", _phone ?? s.PhoneHint ?? ""], "app-message");
        }
        else
        {
            Element(b, 13, "p", L["TwoFactor.PhoneHint"], "app-message");
        }

        b.OpenElement(14, "div");
        b.AddAttribute(15, "class", "app-inline");
        // Before an SMS is sent the user chooses a number; every other case (authenticator, email,
        // SMS after sending) asks for the code.
        if (method == TwoFactorMethod.Sms && !_smsSent)
        {
            // The saved-number button appears only while a hint exists and nothing is typed.
            // Example: PhoneHint set and _phone blank shows that button and the box; with
            // PhoneHint null, Send code stays disabled until a number is typed.
            if (s.PhoneHint is { } card && string.IsNullOrWhiteSpace(_phone))
                Button(b, 16, L["TwoFactor.SendToCard", card], SendSmsAsync, "e-primary", _busy);
            TextBox(b, 17, _phone, value => _phone = value, () => _phone, L["TwoFactor.Phone"]);
            if (!string.IsNullOrWhiteSpace(_phone) || s.PhoneHint == null)
                Button(b, 18, L["TwoFactor.SendCode"], SendSmsAsync, "e-primary",
                    _busy || string.IsNullOrWhiteSpace(_phone));
        }
        else
        {
            TextBox(b, 19, _code, value => _code = value, () => _code, L["TwoFactor.Code"]);
            Button(b, 20, L["TwoFactor.SwitchOn"], ConfirmAsync, "e-primary", _busy);
        }
        // Cancel clears only _setup; _app, _code and _phone stay until the next StartAsync or
        // OpenAsync. It is not disabled while busy.
        Button(b, 21, L["Common.Cancel"], () =>
        {
            _setup = null;
            return Task.CompletedTask;
        });
        b.CloseElement();
        b.CloseRegion();
    }

    private void RenderMethods(RenderTreeBuilder b, int sequence, TwoFactorStatusDto s)
    {
        b.OpenRegion(sequence);
        b.OpenElement(0, "p");
        b.AddAttribute(1, "class", "app-message");
        b.AddContent(2, (s.Enabled ? L["TwoFactor.StatusOn"] : L["TwoFactor.StatusOff"]).Value);
        // The badge marks that the organization requires two-factor sign-in.
        if (s.Required)
            Element(b, 3, "span", L["TwoFactor.RequiredBadge"], "app-badge app-badge-warning");
        b.CloseElement();

        b.OpenElement(4, "table");
        b.AddAttribute(5, "class", "app-lines");
        b.OpenElement(6, "tbody");
        var methods = new[] { TwoFactorMethod.Authenticator, TwoFactorMethod.Email, TwoFactorMethod.Sms };
        // A method is listed if the policy allows it or it is already on, so an enabled method the
        // policy no longer allows still shows its state, but RenderMethod gives it no button.
        foreach (var method in methods.Where(m => s.Allowed.Contains(m) || Has(s, m)))
            RenderMethod(b, 7, s, method);
        b.CloseElement();
        b.CloseElement();

        // Warns that email codes are allowed but the account has no address to receive them.
        if (s.Allowed.Contains(TwoFactorMethod.Email) && string.IsNullOrWhiteSpace(s.Email))
            Element(b, 8, "p", L["TwoFactor.NoEmail"], "app-message");

        if (s.Enabled)
        {
            Element(b, 9, "p", L["TwoFactor.CodesLeft", s.RecoveryCodesLeft], "app-message");
            b.OpenElement(10, "div");
            b.AddAttribute(11, "class", "app-toolbar");
            Button(b, 12, L["TwoFactor.NewCodes"], NewCodesAsync, "e-small", _busy);
            // When two-factor is required, the password box and disable button are left out.
            if (!s.Required)
            {
                TextBox(b, 13, _password, value => _password = value, () => _password, L["Auth.Password"], "180px",
                    password: true);
                Button(b, 14, L["TwoFactor.Disable"], DisableAsync, "e-small e-danger e-flat",
                    _busy || string.IsNullOrEmpty(_password));
            }
            b.CloseElement();
        }

        // The devices section appears only when at least one device is remembered.
        if (s.Devices.Count > 0)
            RenderDevices(b, 15, s);
        b.CloseRegion();
    }

    private void RenderMethod(RenderTreeBuilder b, int sequence, TwoFactorStatusDto s, TwoFactorMethod method)
    {
        b.OpenRegion(sequence);
        b.OpenElement(0, "tr");
        b.OpenElement(1, "td");
        // The localization key is built from the enum name, for example TwoFactor.Method.Sms.
        b.AddContent(2, L[$"TwoFactor.Method.{method}"].Value);
        b.CloseElement();
        b.OpenElement(3, "td");
        b.AddContent(4, (Has(s, method) ? L["TwoFactor.On"] : L["TwoFactor.Off"]).Value);
        if (method == TwoFactorMethod.Sms && Has(s, method))
            Element(b, 5, "span", s.PhoneHint, "app-message");
        b.CloseElement();
        b.OpenElement(6, "td");
        // Only allowed methods get a button, labelled set up again when already on; the email
        // button is disabled when there is no address.
        if (s.Allowed.Contains(method))
            Button(b, 7, L[Has(s, method) ? "TwoFactor.SetUpAgain" : "TwoFactor.SwitchOn"], () => StartAsync(method),
                "e-small", _busy || method == TwoFactorMethod.Email && string.IsNullOrWhiteSpace(s.Email));
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    private void RenderDevices(RenderTreeBuilder b, int sequence, TwoFactorStatusDto s)
    {
        b.OpenRegion(sequence);
        Element(b, 0, "h4", L["TwoFactor.Devices"]);
        b.OpenElement(1, "table");
        b.AddAttribute(2, "class", "app-lines");
        b.OpenElement(3, "tbody");
        // Every row reuses sequences 4 to 12; with no key set, rows are matched by their position
        // in the list.
        foreach (var device in s.Devices)
        {
            b.OpenElement(4, "tr");
            b.OpenElement(5, "td");
            b.AddContent(6, device.Name);
            b.AddContent(7, " ");
            b.AddContent(8, device.Current ? $"({L["TwoFactor.ThisDevice"]})" : "");
            b.CloseElement();
            b.OpenElement(9, "td");
            // The expiry is converted to local time and printed with the short date pattern "d" of
            // the current culture.
            b.AddContent(10, L["TwoFactor.DeviceUntil", device.ExpiresAt.ToLocalTime().ToString("d")].Value);
            b.CloseElement();
            b.OpenElement(11, "td");
            // Each row's lambda captures that row's device, so a click forgets only that device.
            Button(b, 12, null, () => ForgetAsync(device.Id), "e-small e-flat", iconCss: "e-icons e-trash");
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        // Passing null makes ForgetAsync call the endpoint that forgets all devices.
        Button(b, 13, L["TwoFactor.ForgetAll"], () => ForgetAsync(null), "e-small e-flat");
        b.CloseRegion();
    }

    /// <summary>
    /// The class attribute is added only when given.
    /// </summary>
    private static void Element(RenderTreeBuilder b, int sequence, string tag, string? text, string? cssClass = null)
    {
        b.OpenRegion(sequence);
        b.OpenElement(0, tag);
        if (cssClass != null)
            b.AddAttribute(1, "class", cssClass);
        b.AddContent(2, text);
        b.CloseElement();
        b.CloseRegion();
    }

    private static void Error(RenderTreeBuilder b, int sequence, string message)
    {
        b.OpenRegion(sequence);
        b.OpenElement(0, "p");
        b.AddAttribute(1, "class", "app-error");
        // role alert lets assistive technology announce the message when it appears.
        b.AddAttribute(2, "role", "alert");
        b.AddContent(3, message);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// A null text gives an icon-only button; the title parameter is passed only when supplied, as
    /// for the trash buttons.
    /// </summary>
    private void Button(RenderTreeBuilder b, int sequence, string? text, Func<Task> onClick,
        string? cssClass = null, bool disabled = false, string? iconCss = null, string? title = null)
    {
        b.OpenRegion(sequence);
        b.OpenComponent<SfButton>(0);
        if (cssClass != null)
            b.AddComponentParameter(1, "CssClass", cssClass);
        if (iconCss != null)
            b.AddComponentParameter(2, "IconCss", iconCss);
        b.AddComponentParameter(3, "Disabled", disabled);
        // Created with this as receiver, so the component re-renders after the handler's task
        // completes; that is why the action methods do not call StateHasChanged themselves.
        b.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        if (title != null)
            b.AddComponentParameter(5, "title", title);
        if (text != null)
            b.AddComponentParameter(6, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// Autocomplete is always off; password mode masks the input, which is used only for the
    /// disable-confirmation box.
    /// </summary>
    private void TextBox(RenderTreeBuilder b, int sequence, string? value, Action<string> onChange,
        Expression<Func<string?>> valueExpression, string? placeholder = null, string? width = null, bool password = false)
    {
        b.OpenRegion(sequence);
        b.OpenComponent<SfTextBox>(0);
        if (password)
            b.AddComponentParameter(1, "Type", InputType.Password);
        if (placeholder != null)
            b.AddComponentParameter(2, "Placeholder", placeholder);
        if (width != null)
            b.AddComponentParameter(3, "Width", width);
        b.AddComponentParameter(4, "Autocomplete", AutoComplete.Off);
        b.AddComponentParameter(5, "Value", value);
        // ValueChanged goes through an EventCallback on this component, so each accepted value
        // re-renders the dialog, and buttons that depend on the field update their disabled state.
        b.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, onChange));
        b.AddComponentParameter(7, "ValueExpression", valueExpression);
        b.CloseComponent();
        b.CloseRegion();
    }
}
