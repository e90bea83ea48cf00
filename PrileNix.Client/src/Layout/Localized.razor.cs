using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using PrileNix.Contracts.Client;

namespace PrileNix.Client.Layout;

/// <summary>
/// Tłumaczenie klucza: komponent re-renderuje się po zmianie kultury
/// (zdarzenie Changed serwisu kultury).
/// </summary>
public partial class Localized : ComponentBase, IDisposable
{
    [Inject] ICultureService Culture { get; set; } = null!;
    [Inject] IStringLocalizer L { get; set; } = null!;

    [Parameter, EditorRequired] public string Key { get; set; } = "";

    /// <summary>
    /// Dispose removes this same handler, so the culture service's event no longer references the
    /// component once it is removed.
    /// </summary>
    protected override void OnInitialized() => Culture.Changed += StateHasChanged;

    public void Dispose() => Culture.Changed -= StateHasChanged;
}
