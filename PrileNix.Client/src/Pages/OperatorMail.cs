/*
 * Lets an operator view, edit and test the installation's outgoing mail server settings, with the
 * markup built by hand in BuildRenderTree instead of from a Razor template. On start it loads the
 * stored settings through OperatorClient, and Show copies them into an editable request that the
 * form binds to, never including the password. The form appears only while the header button has
 * toggled it open. Load, save and test each go through RunAsync, which sets the busy flag, clears
 * old feedback and turns an ApiException into an error line. After a save, the settings the server
 * returns replace both the stored copy and the form.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Inputs;
using PrileNix.Client.Services;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;

namespace PrileNix.Client.Pages;

public class OperatorMail : ComponentBase {
    [Inject]
    private OperatorClient Operators { get; set; } = null!;

    [Inject]
    private IStringLocalizer L { get; set; } = null!;

    /// <summary>
    /// Last settings returned by the server, or null until a load succeeds. While null, the badge,
    /// the password placeholder, the clear-password box and the whole test section stay hidden.
    /// </summary>
    private InstallationMailDto? _saved;
    /// <summary>
    /// Form state sent by SaveAsync. Show replaces it after every load or save, so Password and
    /// ClearPassword fall back to the request type's own defaults each time.
    /// </summary>
    private SaveInstallationMailRequest _model = new();
    /// <summary>
    /// Holds only the test recipient. Show does not touch it, so the address typed in stays after a
    /// save.
    /// </summary>
    private TestInstallationMailRequest _test = new();
    /// <summary>
    /// Starts false, so only the header is drawn until the operator opens the form.
    /// </summary>
    private bool _open;
    /// <summary>
    /// True while a RunAsync action is awaiting. It disables Save and Test, but not the header
    /// toggle.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// RunAsync clears both this and _error before each action, so after it finishes at most one of
    /// them is set.
    /// </summary>
    private string? _message;
    private string? _error;

    /// <summary>
    /// Sequence numbers are fixed literals that rise in source order. Blazor's diff uses them to
    /// match frames between renders, so a new frame needs its own unused number instead of
    /// renumbering existing ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "app-fieldset");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "app-page-header");
        builder.OpenElement(4, "h2");
        builder.AddContent(5, L["InstallationMail.Title"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(6, "\n        ");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "app-actions");
        // The comparison with true treats a null _saved, such as after a failed load, as not
        // configured.
        if (_saved?.Configured == true) {
            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", "app-badge app-badge-success");
            builder.AddContent(11, L["InstallationMail.On"].Value);
            builder.CloseElement();
        }
        builder.OpenComponent<SfButton>(12);
        // Because the callback is created with this component as receiver, flipping _open causes a
        // rerender.
        builder.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _open = !_open));
        builder.AddAttribute(14, "ChildContent", (RenderFragment)(content => content.AddContent(15, L[_open ? "License.Hide" : "License.Show"].Value)));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        // Closing the panel only hides the fields. _model is kept, so unsaved edits are still
        // there when it is reopened.
        if (_open) {
            builder.OpenElement(16, "p");
            builder.AddAttribute(17, "class", "app-message");
            builder.AddContent(18, L["InstallationMail.Hint"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(19, "\n        ");

            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "app-form-grid");

            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "app-field");
            builder.OpenElement(24, "label");
            builder.AddAttribute(25, "class", "app-label");
            builder.AddContent(26, L["InstallationMail.Host"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(27, "\n                ");
            builder.OpenComponent<SfTextBox>(28);
            builder.AddComponentParameter(29, "MaxLength", 256);
            builder.AddComponentParameter(30, "Value", _model.Host);
            builder.AddComponentParameter(31, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _model.Host = value));
            // Value, ValueChanged and ValueExpression together are what @bind-Value would
            // generate. ValueChanged writes the typed text back into the model, and the expression
            // names the bound field.
            builder.AddComponentParameter(32, "ValueExpression", (Expression<Func<string>>)(() => _model.Host));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(33, "\n            ");

            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "app-field");
            builder.OpenElement(36, "label");
            builder.AddAttribute(37, "class", "app-label");
            builder.AddContent(38, L["InstallationMail.Port"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(39, "\n                ");
            builder.OpenComponent<SfNumericTextBox<int>>(40);
            // Min 1 and Max 65535 match the range of a valid TCP port. Format "0" shows a plain
            // integer with no decimals.
            builder.AddComponentParameter(41, "Min", 1);
            builder.AddComponentParameter(42, "Max", 65535);
            builder.AddComponentParameter(43, "Format", "0");
            builder.AddComponentParameter(44, "Value", _model.Port);
            builder.AddComponentParameter(45, "ValueChanged", EventCallback.Factory.Create<int>(this, value => _model.Port = value));
            builder.AddComponentParameter(46, "ValueExpression", (Expression<Func<int>>)(() => _model.Port));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(47, "\n            ");

            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "app-field");
            builder.OpenElement(50, "label");
            builder.AddAttribute(51, "class", "app-label");
            builder.AddContent(52, L["InstallationMail.From"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(53, "\n                ");
            builder.OpenComponent<SfTextBox>(54);
            builder.AddComponentParameter(55, "MaxLength", 256);
            builder.AddComponentParameter(56, "Value", _model.From);
            builder.AddComponentParameter(57, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _model.From = value));
            builder.AddComponentParameter(58, "ValueExpression", (Expression<Func<string>>)(() => _model.From));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(59, "\n            ");

            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "app-field");
            builder.OpenElement(62, "label");
            builder.AddAttribute(63, "class", "app-label");
            builder.AddContent(64, L["InstallationMail.FromName"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(65, "\n                ");
            builder.OpenComponent<SfTextBox>(66);
            builder.AddComponentParameter(67, "MaxLength", 200);
            builder.AddComponentParameter(68, "Value", _model.FromName);
            builder.AddComponentParameter(69, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _model.FromName = value));
            builder.AddComponentParameter(70, "ValueExpression", (Expression<Func<string>>)(() => _model.FromName));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(71, "\n            ");

            builder.OpenElement(72, "div");
            builder.AddAttribute(73, "class", "app-field");
            builder.OpenElement(74, "label");
            builder.AddAttribute(75, "class", "app-label");
            builder.AddContent(76, L["InstallationMail.UserName"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(77, "\n                ");
            builder.OpenComponent<SfTextBox>(78);
            builder.AddComponentParameter(79, "MaxLength", 256);
            // Autocomplete is off so the browser does not fill in saved credentials.
            builder.AddComponentParameter(80, "Autocomplete", AutoComplete.Off);
            builder.AddComponentParameter(81, "Value", _model.UserName);
            builder.AddComponentParameter(82, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _model.UserName = value));
            builder.AddComponentParameter(83, "ValueExpression", (Expression<Func<string>>)(() => _model.UserName));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(84, "\n            ");

            builder.OpenElement(85, "div");
            builder.AddAttribute(86, "class", "app-field");
            builder.OpenElement(87, "label");
            builder.AddAttribute(88, "class", "app-label");
            builder.AddContent(89, L["InstallationMail.Password"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(90, "\n                ");
            builder.OpenComponent<SfTextBox>(91);
            builder.AddComponentParameter(92, "Type", InputType.Password);
            builder.AddComponentParameter(93, "Autocomplete", AutoComplete.Off);
            // The stored password is never loaded into _model, so this placeholder is the only
            // sign in the form that one exists.
            builder.AddComponentParameter(94, "Placeholder", _saved?.HasPassword == true ? L["InstallationMail.PasswordKept"].Value : "");
            builder.AddComponentParameter(95, "Value", _model.Password);
            builder.AddComponentParameter(96, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _model.Password = value));
            builder.AddComponentParameter(97, "ValueExpression", (Expression<Func<string>>)(() => _model.Password));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
            builder.AddMarkupContent(98, "\n        ");

            builder.OpenElement(99, "div");
            builder.AddAttribute(100, "class", "app-field");
            builder.OpenComponent<SfCheckBox<bool>>(101);
            builder.AddComponentParameter(102, "Label", L["InstallationMail.StartTls"].Value);
            builder.AddComponentParameter(103, "Checked", _model.StartTls);
            builder.AddComponentParameter(104, "CheckedChanged", EventCallback.Factory.Create<bool>(this, value => _model.StartTls = value));
            builder.AddComponentParameter(105, "CheckedExpression", (Expression<Func<bool>>)(() => _model.StartTls));
            builder.CloseComponent();
            // The clear option is offered only when the server reports a stored password.
            if (_saved?.HasPassword == true) {
                builder.OpenComponent<SfCheckBox<bool>>(106);
                builder.AddComponentParameter(107, "Label", L["InstallationMail.ClearPassword"].Value);
                builder.AddComponentParameter(108, "Checked", _model.ClearPassword);
                builder.AddComponentParameter(109, "CheckedChanged", EventCallback.Factory.Create<bool>(this, value => _model.ClearPassword = value));
                builder.AddComponentParameter(110, "CheckedExpression", (Expression<Func<bool>>)(() => _model.ClearPassword));
                builder.CloseComponent();
            }
            builder.CloseElement();
            builder.AddMarkupContent(111, "\n        ");

            builder.OpenElement(112, "div");
            builder.AddAttribute(113, "class", "app-actions");
            builder.OpenComponent<SfButton>(114);
            builder.AddComponentParameter(115, "CssClass", "e-primary");
            builder.AddComponentParameter(116, "Disabled", _busy);
            // Disabled while _busy, so a second click cannot start another save before the first
            // returns.
            builder.AddComponentParameter(117, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            builder.AddAttribute(118, "ChildContent", (RenderFragment)(content => content.AddContent(119, L["Common.Save"].Value)));
            builder.CloseComponent();
            builder.CloseElement();

            // The test section needs settings the server already reports as configured. The
            // request carries only the recipient, so any unsaved edits in the form above are not
            // part of it.
            if (_saved?.Configured == true) {
                builder.OpenElement(120, "div");
                builder.AddAttribute(121, "class", "app-form-grid");
                builder.OpenElement(122, "div");
                builder.AddAttribute(123, "class", "app-field");
                builder.OpenElement(124, "label");
                builder.AddAttribute(125, "class", "app-label");
                builder.AddContent(126, L["InstallationMail.TestTo"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(127, "\n                    ");
                builder.OpenComponent<SfTextBox>(128);
                builder.AddComponentParameter(129, "MaxLength", 256);
                builder.AddComponentParameter(130, "Value", _test.To);
                builder.AddComponentParameter(131, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _test.To = value));
                builder.AddComponentParameter(132, "ValueExpression", (Expression<Func<string>>)(() => _test.To));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(133, "\n            ");

                builder.OpenElement(134, "div");
                builder.AddAttribute(135, "class", "app-actions");
                builder.OpenComponent<SfButton>(136);
                // Blank or whitespace-only input disables the button, for example "  ". Because
                // ValueChanged rerenders the component, this state follows whatever ValueChanged
                // last wrote into _test.To.
                builder.AddComponentParameter(137, "Disabled", _busy || string.IsNullOrWhiteSpace(_test.To));
                builder.AddComponentParameter(138, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, TestAsync));
                builder.AddAttribute(139, "ChildContent", (RenderFragment)(content => content.AddContent(140, L["InstallationMail.Test"].Value)));
                builder.CloseComponent();
                builder.CloseElement();
            }
        }

        // Feedback is drawn outside the _open block, so it stays visible when the form is
        // collapsed. The status role marks it as a polite live region for screen readers, and the
        // alert role below marks errors as assertive.
        if (_message != null) {
            builder.OpenElement(141, "p");
            builder.AddAttribute(142, "class", "app-message");
            builder.AddAttribute(143, "role", "status");
            builder.AddContent(144, _message);
            builder.CloseElement();
        }

        if (_error != null) {
            builder.OpenElement(145, "p");
            builder.AddAttribute(146, "class", "app-error");
            builder.AddAttribute(147, "role", "alert");
            builder.AddContent(148, _error);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Returning null means a successful load shows no message. If the load fails, _saved stays
    /// null and _model stays the empty instance created by the field initializer.
    /// </summary>
    protected override Task OnInitializedAsync() {
        return RunAsync(async () => {
            Show(await Operators.GetInstallationMailAsync());
            return null;
        });
    }

    /// <summary>
    /// _model is sent as it is. Show then takes the returned settings, which clears the typed
    /// password and may switch on the test section. The saved message is returned only after the
    /// await, so it never appears when the call throws.
    /// </summary>
    private Task SaveAsync() {
        return RunAsync(async () => {
            Show(await Operators.SaveInstallationMailAsync(_model));
            return L["InstallationMail.Saved"].Value;
        });
    }

    /// <summary>
    /// _test.To is read after the await, so the message names the address held in the field when
    /// the call completes.
    /// </summary>
    private Task TestAsync() {
        return RunAsync(async () => {
            await Operators.TestInstallationMailAsync(_test);
            return L["InstallationMail.TestSent", _test.To].Value;
        });
    }

    /// <summary>
    /// Keeps the server's copy for the flags the render checks, and builds a fresh request from its
    /// values. Only the fields listed here are carried over.
    /// </summary>
    private void Show(InstallationMailDto saved) {
        _saved = saved;
        _model = new SaveInstallationMailRequest {
            Host = saved.Host,
            Port = saved.Port,
            StartTls = saved.StartTls,
            From = saved.From,
            FromName = saved.FromName,
            UserName = saved.UserName,
        };
    }

    /// <summary>
    /// Clearing both messages before the await means a rerender during the call shows no stale
    /// feedback. Only ApiException is turned into an error; any other exception leaves the method
    /// once the finally block has reset _busy.
    /// </summary>
    private async Task RunAsync(Func<Task<string?>> action) {
        _busy = true;
        _error = null;
        _message = null;
        try {
            // The action's return value becomes the status line, and null shows nothing.
            _message = await action();
        } catch (ApiException exception) {
            // The exception text is shown to the operator unchanged.
            _error = exception.Message;
        } finally {
            _busy = false;
        }
    }
}
