/*
 * Renders one text box per supported culture, each bound to that culture's entry in Texts.Values.
 * An edit writes straight into the shared Texts object and then raises Changed, so the parent sees
 * the already updated value and is left to save it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Syncfusion.Blazor.Inputs;
using PrileNix.Contracts.Localization;

namespace PrileNix.Client.Pages.Admin;

public class LanguageInputs : ComponentBase
{
    [Parameter, EditorRequired] public LanguageTexts Texts { get; set; } = new LanguageTexts();

    [Parameter] public string Placeholder { get; set; } = "";

    /// <summary>
    /// Para inputs inline (grids editáveis), passe um ancho em CSS — ex "80px".
    /// </summary>
    [Parameter] public string? Width { get; set; }

    /// <summary>Disparado após cada edição do usuário em qualquer inner box.</summary>
    [Parameter] public EventCallback Changed { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        foreach (var language in SupportedCultures.All)
        {
            builder.OpenComponent<SfTextBox>(0);
            // Each box shows the current text for its culture, and the lambda below captures this
            // iteration's own language, so a box only ever writes its own entry.
            builder.AddComponentParameter(1, "Value", Texts.Values[language]);
            builder.AddComponentParameter(2, "ValueChanged",
                EventCallback.Factory.Create<string>(this, (string value) => SetAsync(language, value)));
            // For example, Placeholder "Name" and culture "en" give "Name (en)".
            builder.AddComponentParameter(3, "Placeholder", Placeholder + " (" + language + ")");
            builder.AddComponentParameter(4, "Width", Width);
            builder.CloseComponent();
        }
    }

    private Task SetAsync(string language, string? value)
    {
        Texts.Values[language] = value;
        return Changed.InvokeAsync();
    }
}
