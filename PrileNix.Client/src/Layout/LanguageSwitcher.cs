/*
 * Renders a dropdown of the supported languages and hands the chosen two-letter code to the
 * culture service. OnInitialized builds the option list once, before the first render. The
 * selected value is read from the current culture on every render, so a change made elsewhere is
 * shown the next time the dropdown renders.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Syncfusion.Blazor.DropDowns;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Localization;

namespace PrileNix.Client.Layout;

/// <summary>
/// Language picker in the app bar listing the supported cultures by their
/// native names; a choice is handed to the culture service.
/// </summary>
public class LanguageSwitcher : ComponentBase
{
    [Inject] private IStringLocalizer L { get; set; } = null!;
    [Inject] private ICultureService Culture { get; set; } = null!;

    /// <summary>
    /// Code is the two-letter language code and serves as the dropdown value; Name is the text
    /// shown in the list.
    /// </summary>
    private sealed record LanguageOption(string Code, string Name);

    private List<LanguageOption> _options = [];

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SfDropDownList<string, LanguageOption>>(0);
        builder.AddComponentParameter(1, "DataSource", (IEnumerable<LanguageOption>)_options);
        builder.AddComponentParameter(2, "Value", Culture.Current.TwoLetterISOLanguageName);
        builder.AddComponentParameter(3, "Width", "140px");
        builder.AddComponentParameter(4, "CssClass", "app-language");
        builder.AddComponentParameter(5, "aria-label", L["App.Language"]);
        // The field settings map Code to the value and Name to the text, and the events block
        // routes ValueChange to OnChangedAsync.
        RenderFragment content = inner =>
        {
            inner.OpenComponent<DropDownListFieldSettings>(7);
            inner.AddComponentParameter(8, "Value", "Code");
            inner.AddComponentParameter(9, "Text", "Name");
            inner.CloseComponent();
            inner.AddMarkupContent(10, "\n");
            inner.OpenComponent<DropDownListEvents<string, LanguageOption>>(11);
            inner.AddComponentParameter(12, "ValueChange",
                EventCallback.Factory.Create<ChangeEventArgs<string, LanguageOption>>(this, OnChangedAsync));
            inner.CloseComponent();
        };
        builder.AddAttribute(6, "ChildContent", content);
        builder.CloseComponent();
    }

    /// <inheritdoc />
    protected override void OnInitialized()
    {
        // The name comes from SupportedCultures.NativeNames when it has the code; otherwise the
        // parent culture's native name is used, capitalized.
        _options = [.. Culture.Supported.Select(c => new LanguageOption(
            c.TwoLetterISOLanguageName,
            SupportedCultures.NativeNames.GetValueOrDefault(c.TwoLetterISOLanguageName)
                ?? Capitalize(c.Parent.NativeName)))];
    }

    /// <summary>
    /// Upper-cases the first character with invariant rules and keeps the rest, so "abc" becomes
    /// "Abc".
    /// </summary>
    private static string Capitalize(string text) => char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>
    /// A null selection is ignored; any other code goes to SetAsync.
    /// </summary>
    private Task OnChangedAsync(ChangeEventArgs<string, LanguageOption> args) =>
        args.Value is null ? Task.CompletedTask : Culture.SetAsync(args.Value);
}
