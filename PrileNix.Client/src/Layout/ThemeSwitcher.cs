/*
 * Shows a dropdown of every theme code in UiThemes.All, each labelled through the localizer, with
 * the theme service's current code selected. Picking an entry asks the theme service to switch,
 * and an ApiException from that switch is reported through the notifier. The service's Changed
 * event re-renders the dropdown, so the selection follows changes made elsewhere; the subscription
 * taken in OnInitialized is removed in Dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Syncfusion.Blazor.DropDowns;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;

namespace PrileNix.Client.Layout;

/// <summary>
/// Lets the reader pick the colour scheme.
/// </summary>
public class ThemeSwitcher : ComponentBase, IDisposable
{
    private sealed record ThemeOption(string Code, string Name);

    [Inject] private IThemeService Themes { get; set; } = default!;
    [Inject] private INotifier Notifier { get; set; } = default!;
    [Inject] private IStringLocalizer L { get; set; } = default!;

    /// <summary>
    /// Built anew on each access, so every render looks the labels up from the localizer again.
    /// </summary>
    private List<ThemeOption> Options => UiThemes.All.Select(x => new ThemeOption(x, L[$"App.Theme.{x}"])).ToList();

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<SfDropDownList<string, ThemeOption>>(0);
        __builder.AddComponentParameter(1, "DataSource", (IEnumerable<ThemeOption>)Options);
        __builder.AddComponentParameter(2, "Value", Themes.Current);
        __builder.AddComponentParameter(3, "Width", "170px");
        __builder.AddComponentParameter(4, "CssClass", "app-theme");
        __builder.AddComponentParameter(5, "aria-label", L["App.Theme"]);
        __builder.AddAttribute(6, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenComponent<DropDownListFieldSettings>(7);
            // Binds the item's value to Code and its text to Name, so both the Value passed above
            // and args.Value are theme codes, not labels.
            __builder2.AddComponentParameter(8, "Value", "Code");
            __builder2.AddComponentParameter(9, "Text", "Name");
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(10, "\n    ");
            __builder2.OpenComponent<DropDownListEvents<string, ThemeOption>>(11);
            __builder2.AddComponentParameter(12, "ValueChange",
                EventCallback.Factory.Create<ChangeEventArgs<string, ThemeOption>>(this, OnChangedAsync));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }

    protected override void OnInitialized() => Themes.Changed += OnThemeChanged;

    private void OnThemeChanged()
    {
        // May fire from another thread — the render has to come back onto
        // this component's.
        _ = InvokeAsync(StateHasChanged);
    }

    private async Task OnChangedAsync(ChangeEventArgs<string, ThemeOption> args)
    {
        // A null selection changes nothing.
        if (args.Value is null) return;

        try { await Themes.SetAsync(args.Value); }
        catch (ApiException ex)
        {
            // A failed switch is reported to the reader rather than thrown out of the event
            // handler.
            Notifier.Error(ex.Error.Message);
        }
    }

    public void Dispose() => Themes.Changed -= OnThemeChanged;
}
