/*
 * A search box that waits for typing to pause, queries the server and shows the grouped hits as a
 * listbox. OnInput cancels any search in flight, waits 250 ms, calls api/search and flattens the
 * groups into _flat, which keyboard navigation and the active-hit highlight both index into. A
 * chosen hit opens in a new tab, in the help drawer or through the navigation trail, and each of
 * these closes the list. _open shows the results, _expanded switches the box's CSS state, and
 * _focus asks the next render to focus the input.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Navigation;
using PrileNix.Contracts.Search;

namespace PrileNix.Client.Layout;

/// <summary>The search box: type (2+ characters, quarter second behind), hits come back
/// in groups. Records and help — one box.</summary>
public class GlobalSearch : ComponentBase, IDisposable
{
    private string _text = "";
    private SearchResponse? _response;
    /// <summary>
    /// Every hit of _response in display order; _active points into this list and is reset to 0
    /// with each new response.
    /// </summary>
    private List<SearchHitDto> _flat = [];
    private int _active;
    /// <summary>
    /// _focus is a one-shot request, consumed and cleared in OnAfterRenderAsync.
    /// </summary>
    private bool _open, _expanded, _focus;
    private ElementReference _input;
    /// <summary>
    /// Source of the search currently waiting or running; a newer keystroke cancels it so the older
    /// search drops its result.
    /// </summary>
    private CancellationTokenSource? _pending;

    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IHelp Help { get; set; } = null!;
    [Inject] private INavigationTrail Trail { get; set; } = null!;
    [Inject] private IStringLocalizer L { get; set; } = null!;
    [Inject] private IApiClient Api { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "app-search-toggle");
        builder.AddAttribute(3, "title", L["Search.Open"].Value);
        builder.AddAttribute(4, "aria-label", L["Search.Open"].Value);
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Expand));
        builder.AddMarkupContent(6, "<span class=\"e-icons e-search\" aria-hidden=\"true\"></span>");
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", _expanded ? "app-search app-search-expanded" : "app-search");
        // focusout bubbles, so focus leaving the input or the close button starts the delayed
        // close.
        builder.AddAttribute(10, "onfocusout", EventCallback.Factory.Create<FocusEventArgs>(this, CloseLaterAsync));

        builder.OpenElement(11, "input");
        builder.AddAttribute(12, "id", "app-search");
        builder.AddAttribute(13, "type", "search");
        builder.AddAttribute(14, "class", "e-input");
        builder.AddAttribute(15, "autocomplete", "off");
        builder.AddAttribute(16, "placeholder", L["Search.Placeholder"].Value);
        builder.AddAttribute(17, "aria-label", L["Search.Placeholder"].Value);
        builder.AddAttribute(18, "role", "combobox");
        builder.AddAttribute(19, "aria-expanded", _open ? "true" : "false");
        builder.AddAttribute(20, "aria-controls", "app-search-results");
        builder.AddAttribute(21, "value", _text);
        builder.AddAttribute(22, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInput));
        builder.AddAttribute(23, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyAsync));
        // Focusing the input again shows the last answers as long as a response is still held.
        builder.AddAttribute(24, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _open = _response != null; }));
        // The captured reference is what OnAfterRenderAsync focuses after the magnifier is
        // clicked.
        builder.AddElementReferenceCapture(25, element => _input = element);
        builder.CloseElement();
        builder.AddMarkupContent(26, "\n    ");

        builder.OpenElement(27, "button");
        builder.AddAttribute(28, "type", "button");
        builder.AddAttribute(29, "class", "app-search-close");
        builder.AddAttribute(30, "title", L["Common.Close"].Value);
        builder.AddAttribute(31, "aria-label", L["Common.Close"].Value);
        builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Collapse));
        builder.AddMarkupContent(33, "✕");
        builder.CloseElement();

        if (_open && _response is { } response)
        {
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "id", "app-search-results");
            builder.AddAttribute(36, "class", "app-search-results");
            builder.AddAttribute(37, "role", "listbox");

            // An empty group list shows one no-results line with the response's query, and the
            // loop below then renders nothing.
            if (response.Groups.Count == 0)
            {
                builder.OpenElement(38, "p");
                builder.AddAttribute(39, "class", "app-message");
                builder.AddContent(40, L["Search.NoResults", response.Query].Value);
                builder.CloseElement();
            }

            foreach (SearchGroupDto group in response.Groups)
            {
                builder.OpenElement(41, "div");
                builder.AddAttribute(42, "class", "app-search-group");
                builder.OpenElement(43, "div");
                builder.AddAttribute(44, "class", "app-search-group-title");
                builder.AddContent(45, L[group.LabelKey].Value);
                builder.CloseElement();

                if (group.Failed)
                {
                    builder.OpenElement(46, "p");
                    builder.AddAttribute(47, "class", "app-message");
                    builder.AddContent(48, L["Search.GroupFailed"].Value);
                    builder.CloseElement();
                }

                foreach (SearchHitDto hit in group.Hits)
                {
                    // _flat was built with SelectMany over these same groups, so positions follow
                    // render order: after a first group of 3 hits, the second group's first hit is
                    // index 3.
                    int index = _flat.IndexOf(hit);
                    builder.OpenElement(49, "a");
                    builder.AddAttribute(50, "href", hit.Url);
                    builder.AddAttribute(51, "role", "option");
                    builder.AddAttribute(52, "aria-selected", index == _active ? "true" : "false");
                    builder.AddAttribute(53, "class", index == _active ? "app-search-hit app-search-hit-active" : "app-search-hit");
                    // Cancelling mousedown's default keeps focus in the input, so clicking a hit
                    // doesn't blur the box and close the list under the pointer.
                    builder.AddEventPreventDefaultAttribute(54, "onmousedown", true);
                    // The browser's own navigation is suppressed; OpenAsync decides where the hit
                    // goes, and Ctrl or Cmd sends it to a new tab.
                    builder.AddEventPreventDefaultAttribute(55, "onclick", true);
                    builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                        e => OpenAsync(hit, e.CtrlKey || e.MetaKey)));
                    builder.OpenElement(57, "span");
                    builder.AddContent(58, hit.Title);
                    builder.CloseElement();
                    if (hit.Description != null)
                    {
                        builder.OpenElement(59, "small");
                        builder.AddContent(60, hit.Description);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }

                // The help group gets a link to the full help search once it has 5 or more hits;
                // with 4 the link isn't shown.
                if (group.Key == "core.help" && group.Hits.Count >= 5)
                {
                    builder.OpenElement(61, "a");
                    builder.AddAttribute(62, "class", "app-search-more");
                    builder.AddAttribute(63, "href", AllHelp(response.Query));
                    builder.AddEventPreventDefaultAttribute(64, "onmousedown", true);
                    builder.AddEventPreventDefaultAttribute(65, "onclick", true);
                    builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                        () => FollowAsync(AllHelp(response.Query))));
                    builder.AddContent(67, L["Search.AllHelp"].Value);
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>The magnifier opens the box and focuses it.</summary>
    private void Expand() { _expanded = true; _focus = true; }

    /// <summary>
    /// Clears the text, answers and flat list, so the box opens empty the next time.
    /// </summary>
    private void Collapse() { _expanded = false; _open = false; _text = ""; _response = null; _flat = []; }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Focusing has to wait until after the render that expanded the box; clearing the flag
        // first stops every later render from stealing focus again.
        if (_focus) { _focus = false; await _input.FocusAsync(); }
    }

    private async Task OnInput(ChangeEventArgs args)
    {
        // A null input value is treated as empty text.
        _text = args.Value?.ToString() ?? "";
        // Each keystroke cancels the previous search, so at most one search is waiting or running
        // at a time.
        _pending?.Cancel();
        _pending?.Dispose();
        _pending = null;

        // Fewer than two non-space characters hide any answers: " a " trims to "a", length 1, so
        // the list closes and no request is made.
        if (_text.Trim().Length < 2)
        {
            _response = null;
            _open = false;
            return;
        }

        // Quarter second behind the last keystroke, so we search the words and not the
        // letters before them.
        CancellationTokenSource pending = _pending = new();
        try
        {
            // Cancellation during the wait throws OperationCanceledException, so a superseded
            // keystroke never reaches the API.
            await Task.Delay(250, pending.Token);
            SearchResponse? response = await Api.GetAsync<SearchResponse>(
                "api/search?q=" + Uri.EscapeDataString(_text.Trim()), pending.Token);

            // If a newer keystroke cancelled this search after the call returned, its result is
            // dropped rather than replacing newer answers.
            if (!pending.IsCancellationRequested)
            {
                _response = response;
                _flat = response!.Groups.SelectMany(g => g.Hits).ToList();
                _active = 0;
                _open = true;
            }
        }
        catch (OperationCanceledException) { /* a later keystroke owns this */ }
        catch (ApiException) { _response = null; }
    }

    private async Task OnKeyAsync(KeyboardEventArgs args)
    {
        switch (args.Key)
        {
            case "ArrowDown" when _flat.Count > 0:
                // Wraps from the last hit to the first: with 3 hits, index 2 goes to (2+1)%3 = 0.
                _active = (_active + 1) % _flat.Count;
                _open = true;
                break;
            case "ArrowUp" when _flat.Count > 0:
                // Adding the count keeps the value non-negative: with 3 hits, index 0 goes to
                // (0-1+3)%3 = 2.
                _active = (_active - 1 + _flat.Count) % _flat.Count;
                break;
            case "Enter" when _open && _flat.Count > 0:
                // The clamp keeps the index inside the list should _active ever point past its
                // end.
                await OpenAsync(_flat[Math.Clamp(_active, 0, _flat.Count - 1)]);
                break;
            // Escape keeps the text and the response, so focusing the input again shows the same
            // answers.
            case "Escape":
                _open = false;
                _expanded = false;
                break;
        }
    }

    /// <summary>A help chapter opens in the drawer; everything else goes where the hit says,
    /// here or in a new tab.</summary>
    private async Task OpenAsync(SearchHitDto hit, bool newTab = false)
    {
        if (newTab)
        {
            _open = false;
            _expanded = false;
            // The third argument passes noopener to window.open, so the new tab gets no reference
            // back to this page.
            await JS.InvokeVoidAsync("open", hit.Url, "_blank", "noopener");
        }
        else if (hit.Url.StartsWith("help/", StringComparison.Ordinal))
        {
            _open = false;
            _expanded = false;
            // Removes the five-character "help/" prefix, so "help/import" opens the chapter
            // "import" in the drawer.
            Help.Open(hit.Url[5..]);
        }
        else
        {
            await FollowAsync(hit.Url);
        }
    }

    private async Task FollowAsync(string url)
    {
        _open = false;
        _expanded = false;
        // The list and the box close before the trail follows the URL.
        await Trail.FollowAsync(url);
    }

    private static string AllHelp(string query)
    {
        // The query is escaped, so spaces and symbols in it can't break the help URL.
        return "help?q=" + Uri.EscapeDataString(query);
    }

    /// <summary>Focus leaving the box closes the answers — wait a beat first, so a hit
    /// can be clicked at all.</summary>
    private async Task CloseLaterAsync()
    {
        // The 150 ms pause lets a click on a hit land before the list disappears; Blazor
        // re-renders once this handler's task completes.
        await Task.Delay(150);
        _open = false;
        // A box that still holds text stays expanded, so the query remains visible.
        if (_text.Length == 0)
        {
            _expanded = false;
        }
    }

    public void Dispose()
    {
        // Cancels a search in flight, so a late result isn't applied after the component is gone.
        _pending?.Cancel();
        _pending?.Dispose();
    }
}
