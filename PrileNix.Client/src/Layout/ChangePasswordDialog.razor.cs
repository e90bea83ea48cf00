/*
 * Modal dialog that lets the signed-in user change their own password by posting the current and
 * new password to the API. It opens itself when the user is flagged as having to change the
 * password. In that forced mode it cannot be dismissed: the close icon and Escape are off, and the
 * cancel button is replaced by a sign-out button that raises OnSignOut. Otherwise a parent opens
 * it through Open. The repeat field is checked only on the client, and server validation errors
 * are flattened into one message shown under the fields.
 */
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Syncfusion.Blazor.Inputs;
using PrileNix.Client.Services;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;

namespace PrileNix.Client.Layout;

public class ChangePasswordDialog : ComponentBase
{
    /// <summary>
    /// Drives the dialog's Visible attribute; Open sets it, success or cancel clears it, and the
    /// dialog's VisibleChanged writes it back.
    /// </summary>
    private bool _open;
    /// <summary>
    /// True while the request runs; it disables the Save button so a second submit cannot start.
    /// </summary>
    private bool _busy;
    private ChangeOwnPasswordRequest _model = new();
    /// <summary>
    /// Confirmation text, kept outside the request model so it is never sent.
    /// </summary>
    private string? _repeat;
    private string? _error;

    [Inject]
    private ApiClient Api { get; set; } = default!;

    [Inject]
    private AuthService Auth { get; set; } = default!;

    [Inject]
    private IStringLocalizer L { get; set; } = default!;

    [Parameter]
    public EventCallback OnSignOut { get; set; }

    /// <summary>
    /// True only when a user is signed in and the flag is true; a null user counts as not forced.
    /// </summary>
    private bool Forced => Auth.User?.MustChangePassword == true;

    protected override void OnParametersSet()
    {
        // Parameter sets can repeat, so the _open check keeps an already open dialog from being
        // reset and losing typed input; if the flag is still set after the dialog closes, the next
        // parameter set opens it again.
        if (Forced && !_open)
            Open();
    }

    /// <summary>
    /// Starts each opening with a fresh model, an empty confirmation and no error, so values from
    /// an earlier attempt never show; StateHasChanged makes the dialog render even when this is
    /// called from outside its own event handling.
    /// </summary>
    public void Open()
    {
        _model = new ChangeOwnPasswordRequest();
        _repeat = null;
        _error = null;
        _open = true;
        StateHasChanged();
    }

    private async Task SaveAsync()
    {
        // Client-side check only: an empty new password, or one that differs from the repeat (for
        // example "abc" and "abd"), stops here with no request and the busy flag untouched.
        if (string.IsNullOrEmpty(_model.NewPassword) || _model.NewPassword != _repeat)
        {
            _error = L["Operator.PasswordsDiffer"];
            return;
        }

        _busy = true;
        _error = null;
        try
        {
            // If this throws, PasswordChanged is not called and the dialog stays open showing the
            // error.
            await Api.PostAsync("api/auth/me/password", _model);
            Auth.PasswordChanged();
            _open = false;
        }
        catch (ApiException ex)
        {
            var errors = ex.Error.Errors;
            // Joins every message of every field with spaces, so {NewPassword: ["Too short",
            // "Needs a digit"]} shows "Too short Needs a digit"; with no field errors the
            // exception message is used. Other exception types are not caught here.
            _error = errors is { Count: > 0 } ? string.Join(" ", errors.SelectMany(e => e.Value)) : ex.Message;
        }
        finally
        {
            // Runs on both success and failure, so the Save button is enabled again.
            _busy = false;
        }
    }

protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
{
__builder.OpenComponent<global::Syncfusion.Blazor.Popups.SfDialog>(0);
__builder.AddAttribute(1, "IsModal", true);
__builder.AddAttribute(2, "Width", "440px");
// In forced mode the user must either save or sign out, so the built-in ways to close are turned
// off.
__builder.AddAttribute(3, "ShowCloseIcon", !Forced);
__builder.AddAttribute(4, "CloseOnEscape", !Forced);
__builder.AddAttribute(5, "Visible", _open);
// Keeps _open in step when the dialog closes itself through the close icon or Escape.
__builder.AddAttribute(6, "VisibleChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Boolean>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Boolean>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _open = __value, _open))));
__builder.AddAttribute(7, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
__builder2.OpenComponent<global::Syncfusion.Blazor.Popups.DialogTemplates>(8);
__builder2.AddAttribute(9, "Header", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
__builder3.AddContent(10, L["Auth.ChangePassword"]);
}
));
__builder2.AddAttribute(11, "Content", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
if (Forced)
            {
__builder3.OpenElement(12, "p");
__builder3.AddAttribute(13, "class", "app-message");
__builder3.AddContent(14, L["Auth.MustChangePassword"]);
__builder3.CloseElement();
            }
__builder3.OpenElement(15, "div");
__builder3.AddAttribute(16, "class", "app-field");
__builder3.OpenElement(17, "label");
__builder3.AddAttribute(18, "class", "app-label");
__builder3.AddContent(19, L["Auth.CurrentPassword"]);
__builder3.CloseElement();
__builder3.AddMarkupContent(20, "\n                ");
__builder3.OpenComponent<global::Syncfusion.Blazor.Inputs.SfTextBox>(21);
__builder3.AddAttribute(22, "Type", InputType.Password);
__builder3.AddAttribute(23, "Autocomplete", AutoComplete.Off);
__builder3.AddAttribute(24, "Value", _model.CurrentPassword);
__builder3.AddAttribute(25, "ValueChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.String>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.String>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _model.CurrentPassword = __value, _model.CurrentPassword))));
__builder3.AddAttribute(26, "ValueExpression", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Linq.Expressions.Expression<System.Func<System.String>>>(() => _model.CurrentPassword));
__builder3.CloseComponent();
__builder3.CloseElement();
__builder3.AddMarkupContent(27, "\n            ");
__builder3.OpenElement(28, "div");
__builder3.AddAttribute(29, "class", "app-field");
__builder3.OpenElement(30, "label");
__builder3.AddAttribute(31, "class", "app-label");
__builder3.AddContent(32, L["Operator.NewPassword"]);
__builder3.CloseElement();
__builder3.AddMarkupContent(33, "\n                ");
__builder3.OpenComponent<global::Syncfusion.Blazor.Inputs.SfTextBox>(34);
__builder3.AddAttribute(35, "Type", InputType.Password);
__builder3.AddAttribute(36, "Autocomplete", AutoComplete.Off);
__builder3.AddAttribute(37, "Value", _model.NewPassword);
__builder3.AddAttribute(38, "ValueChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.String>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.String>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _model.NewPassword = __value, _model.NewPassword))));
__builder3.AddAttribute(39, "ValueExpression", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Linq.Expressions.Expression<System.Func<System.String>>>(() => _model.NewPassword));
__builder3.CloseComponent();
__builder3.CloseElement();
__builder3.AddMarkupContent(40, "\n            ");
__builder3.OpenElement(41, "div");
__builder3.AddAttribute(42, "class", "app-field");
__builder3.OpenElement(43, "label");
__builder3.AddAttribute(44, "class", "app-label");
__builder3.AddContent(45, L["Operator.RepeatPassword"]);
__builder3.CloseElement();
__builder3.AddMarkupContent(46, "\n                ");
__builder3.OpenComponent<global::Syncfusion.Blazor.Inputs.SfTextBox>(47);
__builder3.AddAttribute(48, "Type", InputType.Password);
__builder3.AddAttribute(49, "Autocomplete", AutoComplete.Off);
__builder3.AddAttribute(50, "Value", _repeat);
__builder3.AddAttribute(51, "ValueChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.String>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.String>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _repeat = __value, _repeat))));
__builder3.AddAttribute(52, "ValueExpression", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Linq.Expressions.Expression<System.Func<System.String>>>(() => _repeat));
__builder3.CloseComponent();
__builder3.CloseElement();
            // Shown only after a failed save or a mismatch; Open and the start of each save clear
            // it.
            if (_error is not null)
            {
__builder3.OpenElement(53, "p");
__builder3.AddAttribute(54, "class", "app-error");
__builder3.AddAttribute(55, "role", "alert");
__builder3.AddContent(56, _error);
__builder3.CloseElement();
            }
}
));
__builder2.AddAttribute(57, "FooterTemplate", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
__builder3.OpenComponent<global::Syncfusion.Blazor.Buttons.SfButton>(58);
__builder3.AddAttribute(59, "CssClass", "e-primary");
__builder3.AddAttribute(60, "Disabled", _busy);
__builder3.AddAttribute(61, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SaveAsync)));
__builder3.AddAttribute(62, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
__builder4.AddContent(63, L["Common.Save"]);
}
));
__builder3.CloseComponent();
            // Forced mode offers sign-out instead of Cancel and leaves the parent to handle
            // OnSignOut.
            if (Forced)
            {
__builder3.OpenComponent<global::Syncfusion.Blazor.Buttons.SfButton>(64);
__builder3.AddAttribute(65, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnSignOut.InvokeAsync())));
__builder3.AddAttribute(66, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
__builder4.AddContent(67, L["Auth.SignOut"]);
}
));
__builder3.CloseComponent();
            }
            else
            {
__builder3.OpenComponent<global::Syncfusion.Blazor.Buttons.SfButton>(68);
// Cancel only hides the dialog; the typed values stay until the next Open resets them.
__builder3.AddAttribute(69, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _open = false)));
__builder3.AddAttribute(70, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
__builder4.AddContent(71, L["Common.Cancel"]);
}
));
__builder3.CloseComponent();
            }
}
));
__builder2.CloseComponent();
}
));
__builder.CloseComponent();
}
}
