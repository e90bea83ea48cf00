/*
 * Builds a settings page by hand in the render tree. It loads the splash settings through the
 * operator client, offers the catalogued animations in a dropdown, previews the current pick and
 * saves it. Both server calls go through RunAsync, which resets the busy, error and saved flags
 * first and turns an ApiException into an on-page alert. If the first load fails, only the title,
 * hint and error are shown.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using PrileNix.Client.Layout;
using PrileNix.Client.Services;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.DropDowns;

namespace PrileNix.Client.Pages;

/// <summary>
/// Lets an operator choose the splash-screen animation and see a small preview of it before
/// saving the setting.
/// </summary>
public class OperatorSplash : ComponentBase
{
    /// <summary>
    /// Stays null until a load succeeds, and gates the whole form.
    /// </summary>
    private SplashSettingsDto? _settings;
    /// <summary>
    /// The dropdown's current pick. It can differ from the stored value until a save succeeds, and
    /// that difference is what enables the button.
    /// </summary>
    private string _animation = "";
    private bool _busy;
    private bool _saved;
    private string? _error;

    [Inject]
    private OperatorClient Operators { get; set; } = default!;

    [Inject]
    private IStringLocalizer L { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "app-fieldset");

        builder.OpenElement(2, "h2");
        builder.AddContent(3, L["Splash.Title"]);
        builder.CloseElement();
        builder.AddMarkupContent(4, "\n    ");

        builder.OpenElement(5, "p");
        builder.AddAttribute(6, "class", "app-message");
        builder.AddContent(7, L["Splash.Hint"]);
        builder.CloseElement();

        // The form appears only once settings have loaded.
        if (_settings is { } settings)
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "app-field");

            builder.OpenElement(10, "label");
            builder.AddAttribute(11, "class", "app-label");
            builder.AddContent(12, L["Splash.Animation"]);
            builder.CloseElement();
            builder.AddMarkupContent(13, "\n            ");

            builder.OpenComponent<SfDropDownList<string, SelectOption<string>>>(14);
            builder.AddComponentParameter(15, "DataSource", Options(settings));
            builder.AddComponentParameter(16, "Value", _animation);
            // Writing the pick back here makes the next render pass the new value to both the
            // dropdown and the preview.
            builder.AddComponentParameter(17, "ValueChanged",
                EventCallback.Factory.Create<string>(this, value => _animation = value));
            builder.AddComponentParameter(18, "ValueExpression", (Expression<Func<string>>)(() => _animation));
            builder.AddAttribute(19, "ChildContent", (RenderFragment)(fields =>
            {
                // Tells the dropdown to read each option's value and label from members named
                // Value and Text.
                fields.OpenComponent<DropDownListFieldSettings>(20);
                fields.AddComponentParameter(21, "Value", "Value");
                fields.AddComponentParameter(22, "Text", "Text");
                fields.CloseComponent();
            }));
            builder.CloseComponent();

            builder.CloseElement();
            builder.AddMarkupContent(23, "\n        ");

            builder.OpenComponent<SplashImage>(24);
            builder.AddComponentParameter(25, "Small", true);
            builder.AddComponentParameter(26, "Animation", _animation);
            builder.CloseComponent();
            builder.AddMarkupContent(27, "\n        ");

            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "app-actions");
            builder.OpenComponent<SfButton>(30);
            builder.AddComponentParameter(31, "CssClass", "e-primary");
            // If the stored value is "a" and the pick is "a", the button is disabled. It is also
            // disabled while a call is running, which blocks double submits.
            builder.AddComponentParameter(32, "Disabled", _busy || _animation == settings.Animation);
            builder.AddComponentParameter(33, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            builder.AddAttribute(34, "ChildContent", (RenderFragment)(content =>
                content.AddContent(35, L["Common.Save"])));
            builder.CloseComponent();
            builder.CloseElement();

            if (_saved)
            {
                builder.OpenElement(36, "p");
                builder.AddAttribute(37, "class", "app-message");
                builder.AddAttribute(38, "role", "status");
                builder.AddContent(39, L["Splash.Saved"]);
                builder.CloseElement();
            }
        }

        if (_error != null)
        {
            builder.OpenElement(40, "p");
            builder.AddAttribute(41, "class", "app-error");
            builder.AddAttribute(42, "role", "alert");
            builder.AddContent(43, _error);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Runs the load through RunAsync so that a failed fetch shows as an error rather than an
    /// exception.
    /// </summary>
    protected override Task OnInitializedAsync() => RunAsync(async () =>
        Show(await Operators.GetSplashAsync()));

    // One entry per catalogued animation, each labelled by a localized name keyed off its wire
    // name.
    private List<SelectOption<string>> Options(SplashSettingsDto settings) =>
        settings.Available
            .Select(a => new SelectOption<string>(a, L["Splash.Name." + a]))
            .ToList();

    /// <summary>
    /// The save enables the button again only after the server's reply has set both fields.
    /// </summary>
    private Task SaveAsync() => RunAsync(async () =>
    {
        var updated = await Operators.SetSplashAsync(new SetSplashRequest { Animation = _animation });
        // Takes the server's returned settings as the new baseline, so the pick matches the stored
        // value again and the button disables.
        Show(updated);

        // Runs only after SetSplashAsync returns without throwing.
        SplashImage.Forget();
        // Set last so that the saved notice appears only on success. The next RunAsync clears it.
        _saved = true;
    });

    private void Show(SplashSettingsDto settings)
    {
        _settings = settings;
        _animation = settings.Animation;
    }

    /// <summary>
    /// Each call first clears any old error and saved notice, so a new action never shows stale
    /// messages.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        _busy = true;
        _error = null;
        _saved = false;
        try
        {
            await action();
        }
        catch (ApiException ex)
        {
            // Only ApiException is caught. Any other exception still propagates after the finally
            // block.
            _error = ex.Message;
        }
        finally
        {
            // Clearing busy in finally means the button recovers even when the action throws.
            _busy = false;
        }
    }
}
