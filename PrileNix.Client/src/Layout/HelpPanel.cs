using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Inputs;
using PrileNix.Client.Services;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Help;

namespace PrileNix.Client.Layout;

/// <summary>
/// The right-hand help panel of the application shell: the
/// chapter contents by default, an open chapter below it, and a full-text
/// search box above both. Opening a link or a search hit swaps the panel's
/// content without leaving the page — the user keeps editing what she is
/// editing.
/// </summary>
public class HelpPanel : ComponentBase, IDisposable
{
    [Inject] private HelpService Help { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private IStringLocalizer L { get; set; } = null!;
    [Inject] private ICultureService Culture { get; set; } = null!;

    private bool _open;
    private bool _missing;
    private HelpTocDto? _toc;
    private HelpChapterDto? _chapter;
    private string? _query;
    private List<HelpSearchHitDto> _hits = [];
    private readonly List<string?> _history = [];
    private string? _pendingAnchor;
    private ElementReference _body;
    private DotNetObjectReference<HelpPanel>? _self;
    private int _search;

    /// <summary>True while there is something worth searching for.</summary>
    private bool Searching => _query is not null && _query.Trim().Length >= 2;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A closed panel renders nothing at all, and OnAfterRenderAsync skips its script calls for
        // the same reason.
        if (!_open)
        {
            return;
        }
        builder.OpenElement(0, "aside");
        builder.AddAttribute(1, "class", "app-help-panel");
        builder.AddAttribute(2, "role", "complementary");
        builder.AddAttribute(3, "aria-label", L["Help.Title"].Value);

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "app-help-panel-header");
        builder.OpenElement(6, "strong");
        builder.AddContent(7, L["Help.Title"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(8, "\n");
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "app-help-panel-tools");
        // The last history entry is the topic on screen, so going back needs at least one entry
        // before it.
        if (_history.Count > 1)
        {
            builder.OpenComponent<SfButton>(11);
            builder.AddComponentParameter(12, "CssClass", "e-small e-flat");
            builder.AddComponentParameter(13, "IconCss", "e-icons e-arrow-left");
            builder.AddComponentParameter(14, "title", L["Help.Back"]);
            builder.AddComponentParameter(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, BackAsync));
            builder.CloseComponent();
        }
        builder.OpenComponent<SfButton>(16);
        builder.AddComponentParameter(17, "CssClass", "e-small e-flat");
        builder.AddComponentParameter(18, "IconCss", "e-icons e-list-unordered");
        builder.AddComponentParameter(19, "title", L["Help.Contents"]);
        builder.AddComponentParameter(20, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Contents));
        builder.CloseComponent();
        builder.AddMarkupContent(21, "\n");
        builder.OpenElement(22, "a");
        builder.AddAttribute(23, "class", "e-btn e-small e-flat");
        // Points the full help page at the open chapter, or at the help start page when the
        // contents are shown.
        builder.AddAttribute(24, "href", _chapter is { } open ? "help/" + open.Key : "help");
        builder.AddAttribute(25, "title", L["Help.OpenPage"].Value);
        builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddMarkupContent(27, "<span class=\"e-icons e-open-link\" aria-hidden=\"true\"></span>");
        builder.CloseElement();
        builder.AddMarkupContent(28, "\n");
        builder.OpenComponent<SfButton>(29);
        builder.AddComponentParameter(30, "CssClass", "e-small e-flat");
        builder.AddComponentParameter(31, "IconCss", "e-icons e-close");
        builder.AddComponentParameter(32, "title", L["Common.Close"]);
        builder.AddComponentParameter(33, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(34, "\n");

        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "app-help-panel-search");
        builder.OpenComponent<SfTextBox>(37);
        builder.AddComponentParameter(38, "Placeholder", L["Help.Search"].Value);
        builder.AddComponentParameter(39, "ShowClearButton", true);
        builder.AddComponentParameter(40, "Value", _query);
        // Input fires on every keystroke and ValueChange on commit or clear; both go through
        // SearchAsync, whose counter drops all but the latest call.
        builder.AddComponentParameter(41, "Input", EventCallback.Factory.Create<InputEventArgs>(this, e => SearchAsync(e.Value)));
        builder.AddComponentParameter(42, "ValueChange", EventCallback.Factory.Create<ChangedEventArgs>(this, e => SearchAsync(e.Value)));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(43, "\n");

        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "app-help-panel-body");
        // Handed to the page script after each render, so links inside the body can call
        // OpenChapterAsync.
        builder.AddElementReferenceCapture(46, value => _body = value);
        // While the trimmed query has two or more characters, search results replace both the
        // chapter and the contents.
        if (Searching)
        {
            builder.OpenComponent<HelpSearchResults>(47);
            builder.AddComponentParameter(48, "Hits", (IReadOnlyList<HelpSearchHitDto>)_hits);
            builder.AddComponentParameter(49, "OnOpen", EventCallback.Factory.Create<string>(this, OpenChapterAsync));
            builder.CloseComponent();
        }
        else if (_chapter is { } chapter)
        {
            builder.OpenElement(50, "h2");
            builder.AddAttribute(51, "class", "app-help-title");
            builder.AddContent(52, chapter.Title);
            builder.CloseElement();
            // Shows the Help.OnlyPolish notice when the chapter's language differs from the
            // current UI language.
            if (chapter.Language != Culture.Current.TwoLetterISOLanguageName)
            {
                builder.OpenElement(53, "p");
                builder.AddAttribute(54, "class", "app-message");
                builder.AddContent(55, L["Help.OnlyPolish"].Value);
                builder.CloseElement();
            }
            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class", "app-help-content");
            // The chapter HTML is inserted as markup, not escaped; its links are wired only after
            // render.
            builder.AddContent(58, new MarkupString(chapter.Html));
            builder.CloseElement();
        }
        else if (_toc is { } toc)
        {
            // Set when no chapter matched the current page, so the contents appear with a note
            // above them.
            if (_missing)
            {
                builder.OpenElement(59, "p");
                builder.AddAttribute(60, "class", "app-message");
                builder.AddContent(61, L["Help.NoChapter"].Value);
                builder.CloseElement();
            }
            builder.OpenComponent<HelpContents>(62);
            builder.AddComponentParameter(63, "Toc", toc);
            builder.AddComponentParameter(64, "OnOpen", EventCallback.Factory.Create<string>(this, OpenChapterAsync));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(65, "p");
            builder.AddAttribute(66, "class", "app-message");
            builder.AddContent(67, L["Common.Loading"].Value);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <inheritdoc />
    protected override void OnInitialized()
    {
        Help.OpenRequested += OnOpenRequested;
        Navigation.LocationChanged += OnLocationChanged;
    }

    /// <summary>Closes the panel once the user goes to the help pages, which
    /// show the same content in full.</summary>
    private void OnLocationChanged(object? sender, LocationChangedEventArgs args)
    {
        // Drops the query and fragment: "help/customers#tabs" becomes "help/customers". A path
        // like "helpdesk" does not count as help.
        var path = Navigation.ToBaseRelativePath(args.Location).Split(['?', '#'])[0];
        var inHelp = path == "help" || path.StartsWith("help/", StringComparison.Ordinal);
        if (_open && inHelp)
        {
            _open = false;
            // The event may arrive outside the renderer's context, so the re-render is dispatched
            // through it.
            InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>Opens the panel when the help service asks for it.</summary>
    private void OnOpenRequested(string key) => InvokeAsync(() => OpenAsync(key));

    /// <summary>Opens the panel on the chapter for the current page, or, when
    /// <paramref name="key"/> is given, on that chapter.</summary>
    private async Task OpenAsync(string? key)
    {
        // Resets the view and renders before the first await, so the panel appears at once with
        // the contents or the loading text.
        _open = true;
        _query = null;
        _history.Clear();
        _chapter = null;
        StateHasChanged();
        try
        {
            _toc = await Help.TocAsync();
            // Without an explicit key, the chapter is looked up from the current page's path; when
            // nothing matches, ShowAsync(null) shows the contents.
            key ??= HelpService.ForPath(_toc.Chapters, Navigation.ToBaseRelativePath(Navigation.Uri));
            _missing = key is null;
            await ShowAsync(key);
        }
        catch (ApiException)
        {
            // Reached only when loading the contents fails; ShowAsync handles its own failures.
            _chapter = null;
        }
        StateHasChanged();
    }

    /// <summary>Opens a chapter by key — the search box and every in-panel link.</summary>
    [JSInvokable]
    public Task OpenChapterAsync(string? key) => InvokeAsync(async () =>
    {
        // Clearing the query lets the chapter replace any search results.
        _query = null;
        _missing = false;
        await ShowAsync(key);
        StateHasChanged();
    });

    /// <summary>Shows the chapter under <paramref name="key"/> and notes where
    /// the return link leads.</summary>
    private async Task ShowAsync(string? key)
    {
        // Splits at the first '#' only: "customers#tabs" gives path "customers" and fragment
        // "tabs".
        var address = key?.Split('#', 2);
        var path = address?[0];
        try
        {
            // An empty or missing path shows the contents; a failed load does the same.
            _chapter = string.IsNullOrEmpty(path) ? null : await Help.ChapterAsync(path);
        }
        catch (ApiException)
        {
            _chapter = null;
        }
        // Null stands for the contents, so Back can return to them.
        _history.Add(_chapter?.Key);
        // Resolved only after the body has rendered (1084).
        _pendingAnchor = address is [_, var fragment] ? fragment : null;
    }

    /// <inheritdoc />
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!_open)
        {
            return;
        }
        // One reference, created once and reused across renders, is released in Dispose.
        _self ??= DotNetObjectReference.Create(this);
        await JS.InvokeVoidAsync("prilenix.helpLinks", _body, _self);
        if (_pendingAnchor is { } anchor)
        {
            // Cleared before the await, so a render during the scroll does not scroll again.
            _pendingAnchor = null;
            await JS.InvokeVoidAsync("prilenix.scrollToId", anchor);
        }
    }

    /// <summary>Goes back to the previous topic — the contents, or an earlier
    /// chapter (1081).</summary>
    private async Task BackAsync()
    {
        if (_history.Count < 2)
        {
            return;
        }
        // The last entry is the current topic.
        _history.RemoveAt(_history.Count - 1);
        var previous = _history[^1];
        // Removed as well because ShowAsync appends it again. Example: [null, "a", "b"] becomes
        // [null], then ShowAsync leaves [null, "a"].
        _history.RemoveAt(_history.Count - 1);
        _query = null;
        _missing = false;
        await ShowAsync(previous);
    }

    /// <summary>Shows the contents again.</summary>
    private void Contents()
    {
        _query = null;
        _missing = false;
        _chapter = null;
        // Recorded as a topic so Back returns to the chapter left.
        _history.Add(null);
    }

    /// <summary>Runs a search, waiting a quarter of a second first so a word
    /// being typed ("e", "en", "enc", …) does not search half a word — a short
    /// query hits everything and is wasted work. Only the latest run after the
    /// wait searches; an earlier one still waiting is discarded, so the results
    /// always belong to the text actually in the box.</summary>
    private async Task SearchAsync(string? query)
    {
        _query = query;
        // Each call takes a new number; only the call still holding the latest one after the wait
        // searches.
        var current = ++_search;
        // Below two characters the hits are cleared at once, and the new number cancels any search
        // still waiting.
        if (!Searching)
        {
            _hits = [];
            StateHasChanged();
            return;
        }
        await Task.Delay(250);
        if (current != _search)
        {
            return;
        }
        try
        {
            // Searching guarantees the query is not null here.
            _hits = await Help.SearchAsync(query!.Trim());
        }
        catch (ApiException)
        {
            _hits = [];
        }
        StateHasChanged();
    }

    /// <summary>
    /// The button's callback re-renders the panel, which then renders nothing.
    /// </summary>
    private void Close() => _open = false;

    /// <inheritdoc />
    public void Dispose()
    {
        // Unsubscribing keeps the service and navigation from calling a disposed component.
        Help.OpenRequested -= OnOpenRequested;
        Navigation.LocationChanged -= OnLocationChanged;
        _self?.Dispose();
    }
}
