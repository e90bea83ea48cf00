using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Syncfusion.Blazor.DropDowns;
using PrileNix.Contracts.Lists;

namespace PrileNix.Contracts.Client.Lists;

/// <summary>
/// A multi-select panel choice that stores the chosen rows' <see cref="ListPanelChoice.Value"/>.
/// <para>
/// Two modes. <b>Fixed</b> — <see cref="Fixed"/> set: a fixed lookup resolved to labels on parameters;
/// loading back renders the stored values as their labels with no remote call. <b>Remote</b> — only
/// <see cref="Load"/> set: the list opens empty and fetches on open and on each search (the caller's
/// callback answers a debounced query and returns only matches); loading back calls <see cref="Resolve"/>
/// once for the stored ids not yet known, so a saved selection always shows its label.
/// </para>
/// </summary>
public class PanelChoiceField : PluginComponentBase
{
    [Parameter]
    public string[] Value { get; set; }

    [Parameter]
    public EventCallback<string[]> ValueChanged { get; set; }

    [Parameter]
    public string Placeholder { get; set; }

    /// <summary>
    /// Fixed-lookup mode — the choices are these, filtered locally; stored values render as their
    /// labels with no remote call. Mutually exclusive with <see cref="Load"/>.
    /// </summary>
    [Parameter]
    public IReadOnlyList<ListPanelChoice> Fixed { get; set; }

    /// <summary>
    /// Remote-lookup mode — answers the query the user has typed (debounced; null for empty text) with
    /// the MATCHING choices only.
    /// </summary>
    [Parameter]
    public Func<string, Task<IReadOnlyList<ListPanelChoice>>> Load { get; set; }

    /// <summary>
    /// Remote mode's answer for stored ids that no loaded choice carries (e.g. a selection from another
    /// search) — called on parameters with the missing values, returning their {Value,Text} pairs.
    /// </summary>
    [Parameter]
    public Func<IReadOnlyList<string>, Task<IReadOnlyList<ListPanelChoice>>> Resolve { get; set; }

    /// <summary>
    /// Holds the known choices: fixed ones, resolved saved values and loaded matches. The
    /// multi-select reads it as its data source.
    /// </summary>
    private List<ListPanelChoice> _items = [];
    /// <summary>
    /// Set once the first default fetch has started, so opening the popup again does not reload the
    /// unfiltered list.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// The Value array whose ids were last checked against _items. It is compared by reference, so
    /// only a new array triggers a resolve.
    /// </summary>
    private string[] _known;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SfMultiSelect<string[], ListPanelChoice>>(0);
        builder.AddComponentParameter(1, "DataSource", _items);
        builder.AddComponentParameter(2, "Value", Value);
        builder.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<string[]>(this, OnChangedAsync));
        builder.AddComponentParameter(4, "AllowFiltering", true);
        builder.AddComponentParameter(5, "Mode", VisualMode.Box);
        // Filtering events, and so Load calls, wait 300 ms after the last keystroke.
        builder.AddComponentParameter(6, "DebounceDelay", 300);
        builder.AddComponentParameter(7, "ShowClearButton", true);
        builder.AddComponentParameter(8, "Placeholder", Placeholder);
        builder.AddComponentParameter(9, "Width", "100%");
        builder.AddComponentParameter(10, "PopupWidth", "320px");
        builder.AddComponentParameter(11, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MultiSelectFieldSettings>(12);
            content.AddComponentParameter(13, "Text", "Text");
            content.AddComponentParameter(14, "Value", "Value");
            content.CloseComponent();

            content.OpenComponent<MultiSelectEvents<string[], ListPanelChoice>>(16);
            content.AddComponentParameter(17, "Filtering", EventCallback.Factory.Create<FilteringEventArgs>(this, OnFilteringAsync));
            content.AddComponentParameter(18, "OnOpen", EventCallback.Factory.Create<BeforeOpenEventArgs>(this, OnOpenAsync));
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override async Task OnParametersSetAsync()
    {
        if (Fixed is not null)
        {
            // Fixed mode rebuilds the list on every parameter set. Stored values already match a
            // fixed choice, so nothing is resolved.
            _items = Fixed.ToList();

            return;
        }

        // Reference comparison: an equal array passed again skips the check, while a new array
        // with the same ids runs it again. Null or empty values never resolve.
        if (Value is { Length: > 0 } && _known != Value)
        {
            _known = Value;

            // Example: Value [a, b] with _items holding only a gives missing [b].
            List<string> missing = Value.Where(v => _items.All(i => i.Value != v)).ToList();

            if (missing.Count > 0)
            {
                // Without Resolve, a missing id is shown with the id itself as its label. A failed
                // Resolve yields no pairs, so those ids get no label.
                List<ListPanelChoice> found = Resolve is null
                    ? missing.Select(v => new ListPanelChoice(v, v)).ToList()
                    : (await SafeAsync(() => Resolve(missing))).ToList();

                // Duplicates from Resolve are dropped, so each value appears once in the data
                // source.
                _items = [.. _items, .. found.Where(r => _items.All(i => i.Value != r.Value))];
            }
        }
    }

    /// <summary>
    /// The popup opened with nothing yet (the list stays empty until typed): fetch the default
    /// items once.
    /// </summary>
    private async Task OnOpenAsync(BeforeOpenEventArgs args)
    {
        if (!_loaded && Fixed is null && Load is not null)
        {
            // Set before the await so an open during the fetch does not start a second default
            // load.
            _loaded = true;

            // Null asks Load for the default items, the same query as blank search text.
            Merge(await SafeAsync(() => Load(null)));
        }
    }

    /// <summary>
    /// Remote mode's filter: suppress the component's pair-wise filtering (which would discard the
    /// freshly loaded server hits) and ask the server instead.
    /// </summary>
    private async Task OnFilteringAsync(FilteringEventArgs args)
    {
        if (Fixed is not null || Load is null)
        {
            return;
        }

        // Stops the built-in local filtering of the list. The server answer replaces it.
        args.PreventDefaultAction = true;

        // Whitespace-only text is sent as null, so it gets the default list and not a blank query.
        Merge(await SafeAsync(() => Load(string.IsNullOrWhiteSpace(args.Text) ? null : args.Text)), true);
    }

    /// <summary>
    /// Keeps what's already known (the rendered selection) and appends the loaded matches.
    /// A query response passes <c>keepOnlyChosen</c>: only the chosen items are kept besides the new
    /// matches, so earlier queries' stale matches are not displayed.
    /// </summary>
    private void Merge(IReadOnlyList<ListPanelChoice> found, bool keepOnlyChosen = false)
    {
        // With no selection (Value null), nothing is kept, and the list becomes exactly the new
        // matches.
        List<ListPanelChoice> chosen = keepOnlyChosen
            ? _items.Where(i => Value is not null && Value.Contains(i.Value)).ToList()
            : _items;

        // Example: chosen [a], found [a, c] gives [a, c]. Known items keep their place and only
        // new values are appended.
        _items = [.. chosen, .. found.Where(f => chosen.All(c => c.Value != f.Value))];
    }

    private async Task<IReadOnlyList<ListPanelChoice>> SafeAsync(Func<Task<IReadOnlyList<ListPanelChoice>>> load)
    {
        // Stays empty unless load completes inside TryAsync, so callers always get a list to
        // enumerate.
        IReadOnlyList<ListPanelChoice> result = [];

        await TryAsync(async () => result = await load());

        return result;
    }

    private Task OnChangedAsync(string[] value)
    {
        // An empty selection is stored and reported as null, matching the "no value" case
        // OnParametersSetAsync skips.
        Value = value is { Length: > 0 } ? value : null;
        // The parent usually passes this same array back. Recording it here makes the reference
        // check skip a needless resolve.
        _known = Value;

        return ValueChanged.InvokeAsync(Value);
    }
}
