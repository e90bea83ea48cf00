using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace PrileNix.Contracts.Client;

/// <summary>
/// Подпись элемента справочника: переведённое имя по коду, до загрузки —
/// сам код. Следит за языком экрана и при его смене перечитывает имя.
/// </summary>
public class DictionaryName : ComponentBase, IDisposable
{
    string _name = "";

    /// <summary>Имя справочника.</summary>
    [Parameter, EditorRequired] public string Dictionary { get; set; } = "";

    /// <summary>Код элемента справочника.</summary>
    [Parameter] public string Code { get; set; } = null!;

    [Inject] ICultureService Culture { get; set; } = null!;
    [Inject] IStringLocalizer L { get; set; } = null!;
    [Inject] DictionaryCache Dictionaries { get; set; } = null!;

    protected override void OnInitialized()
    {
        Culture.Changed += OnCultureChanged;
    }

    protected override async Task OnParametersSetAsync()
    {
        // The code is set first, so the render that happens while the name is loading shows the
        // code.
        _name = Code;
        _name = await Dictionaries.NameAsync(Dictionary, Code, L);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddContent(0, _name);
    }

    /// <summary>
    /// The event may be raised outside the renderer's context. InvokeAsync moves the reload and
    /// re-render onto it, using the current Dictionary and Code.
    /// </summary>
    void OnCultureChanged() => InvokeAsync(async () =>
    {
        _name = await Dictionaries.NameAsync(Dictionary, Code, L);
        StateHasChanged();
    });

    public void Dispose()
    {
        // Unsubscribing stops language changes from reaching a component that is no longer
        // rendered.
        Culture.Changed -= OnCultureChanged;
    }
}
