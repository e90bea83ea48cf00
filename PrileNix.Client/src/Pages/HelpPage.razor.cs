using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Authorization;
using Microsoft.JSInterop;
using Syncfusion.Blazor.Inputs;
using PrileNix.Client.Layout;
using PrileNix.Client.Services;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Help;

namespace PrileNix.Client.Pages;

/// <summary>
/// Hilfeseite mit Inhaltsverzeichnis (23.10, 23.12). Das Verzeichnis kommt von der Schnittstelle, der
/// Inhalt der Seite ist bereits als HTML aufbereitet.
/// </summary>
[Authorize]
[Route("/help")]
[Route("/help/{Key}")]
public partial class HelpPage : PluginComponentBase
{
    [Parameter] public string? Key { get; set; }
    /// <summary>Suchtext aus der Adresse (23.21): das Feld ist aus einem bestehenden Link vorbelegt.</summary>
    [SupplyParameterFromQuery(Name = "q")] public string? Text { get; set; }

    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private HelpService Help { get; set; } = null!;

    protected override async Task OnParametersSetAsync()
    {
        // Reset on every parameter change so results or a "not found" from the previous address do
        // not linger.
        _query = null;
        _notFound = false;
        _hits = [];
        // The query from the address is used only without a chapter key.
        if (Key is null && Text is { Length: > 0 } text)
        {
            _query = text;
            await TryAsync(async () => _hits = await Help.SearchAsync(text.Trim()));
        }
        await TryAsync(async () => _toc = await Help.TocAsync());

        _chapter = null;
        if (Key is { Length: > 0 } key)
        {
            try
            {
                _chapter = await Help.ChapterAsync(key);
            }
            catch (ApiException)
            {
                // Any API failure for the chapter is shown as "not found".
                _notFound = true;
            }
        }

        // Ein Treffer verweist auf einen Abschnitt des Kapitels; der Sprung geht über die
        // Fragmentadresse (23.22). Das Fragment kommt kodiert an, etwa mit Umlauten der Überschrift.
        var fragment = new Uri(Navigation.Uri).Fragment.TrimStart('#');
        // E.g. "%20" in the fragment becomes a space, matching the heading id.
        _anchor = fragment is { Length: > 0 } ? Uri.UnescapeDataString(fragment) : null;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Waits until the chapter is rendered, because the target element only exists then.
        if (_anchor is { } anchor && _chapter is not null)
        {
            // Cleared before scrolling so later renders do not jump again.
            _anchor = null;
            await JS.InvokeVoidAsync("prilenix.scrollToId", anchor);
        }
    }

    /// <summary>Durchsucht die Texte (23.21): bei leerem Suchfeld gilt wie zuvor das Inhaltsverzeichnis.</summary>
    private async Task SearchAsync(string query)
    {
        _query = query;
        // Sequence number of this input. Typing "tax" quickly starts three calls, and only the
        // third is still current after the delay and sends a request.
        var current = ++_search;
        // Fewer than two non-blank characters clears the hits and shows the contents or chapter
        // again.
        if (!Searching)
        {
            _hits = [];
            StateHasChanged();
            return;
        }

        // Die Eingabe meldet jeden Buchstaben: die Wartezeit von 250 ms hält Anfragen zurück,
        // die längst überholt wären.
        await Task.Delay(250);
        if (current != _search)
            return;

        await TryAsync(async () => _hits = await Help.SearchAsync(query.Trim()));
        StateHasChanged();
    }

    private HelpTocDto? _toc;
    private HelpChapterDto? _chapter;
    private bool _notFound;
    private string? _query;
    private int _search;
    private string? _anchor;

    private List<HelpSearchHitDto> _hits = [];

    /// <summary>
    /// A null query is not searching, since null &gt;= 2 is false.
    /// </summary>
    private bool Searching => _query?.Trim().Length >= 2;
}
