/*
 * Wraps a Guid-keyed Syncfusion dropdown over items supplied by the caller, with the caller's own
 * search rule. The built-in filter is turned off in OnFilteringAsync, the Matches predicate runs
 * against the trimmed search text, and the result is pushed into the list. A selection goes out
 * through ValueChanged only, so the parent must pass the new Value back in. A captured reference
 * to the list lets FocusAsync focus it and open its popup.
 */
using Syncfusion.Blazor.Data;
using Syncfusion.Blazor.DropDowns;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace PrileNix.Contracts.Client.Forms;

/// <summary>
/// Standardized pick-a-record DropDownList: search filtering, focusable by ref (opens the popup).
/// Data comes from a page collection (Items), filtered through Matches.
/// </summary>
public class SearchableDropDown<TItem> : ComponentBase
{
    [Parameter, EditorRequired] public IEnumerable<TItem> Items { get; set; } = Array.Empty<TItem>();
    /// <summary>
    /// Receives an item and the trimmed, non-empty search text; the default accepts every item.
    /// </summary>
    [Parameter, EditorRequired] public Func<TItem, string, bool> Matches { get; set; } = (_, _) => true;

    [Parameter] public Guid Value { get; set; }
    [Parameter] public EventCallback<Guid> ValueChanged { get; set; }
    /// <summary>
    /// Names of TItem properties used by the dropdown's field settings for the key and the shown
    /// text.
    /// </summary>
    [Parameter] public string ValueField { get; set; } = "Id";
    [Parameter] public string TextField { get; set; } = "Label";
    [Parameter] public string? Width { get; set; }
    [Parameter] public string? Placeholder { get; set; }
    [Parameter] public bool Enabled { get; set; } = true;

    /// <summary>
    /// Filled by the reference capture during render, so it is null until the first render.
    /// </summary>
    private SfDropDownList<Guid, TItem>? _list;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<SfDropDownList<Guid, TItem>>(0);
        __builder.AddComponentParameter(1, "DataSource", Items);
        __builder.AddComponentParameter(2, "Value", Value);
        __builder.AddComponentParameter(3, "AllowFiltering", true);
        __builder.AddComponentParameter(4, "Enabled", Enabled);
        __builder.AddComponentParameter(5, "Width", Width);
        __builder.AddComponentParameter(6, "Placeholder", Placeholder);
        __builder.AddAttribute(7, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenComponent<DropDownListFieldSettings>(8);
            __builder2.AddComponentParameter(9, "Value", ValueField);
            __builder2.AddComponentParameter(10, "Text", TextField);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(11, "\n    ");
            __builder2.OpenComponent<DropDownListEvents<Guid, TItem>>(12);
            __builder2.AddComponentParameter(13, "ValueChange", EventCallback.Factory.Create<ChangeEventArgs<Guid, TItem>>(this, OnChangeAsync));
            __builder2.AddComponentParameter(14, "Filtering", EventCallback.Factory.Create<FilteringEventArgs>(this, OnFilteringAsync));
            __builder2.CloseComponent();
        }));
        __builder.AddComponentReferenceCapture(15, value => _list = (SfDropDownList<Guid, TItem>)value);
        __builder.CloseComponent();
    }

    public async Task FocusAsync()
    {
        // Does nothing if called before the list has rendered.
        if (_list is not null)
        {
            await _list.FocusAsync();
            // Opening the popup after focusing shows the choices straight away.
            await _list.ShowPopupAsync();
        }
    }

    private async Task OnFilteringAsync(FilteringEventArgs args)
    {
        // Stops the dropdown's own filtering, so only Matches decides what is shown.
        args.PreventDefaultAction = true;
        var text = (args.Text ?? "").Trim();
        // Empty or whitespace-only text, such as "  ", restores the full Items list; otherwise
        // Matches runs once per item, and ToList builds the result once per filter event.
        var filtered = text.Length == 0 ? Items : Items.Where(i => Matches(i, text));
        // Filtering events come only from the rendered list, so its reference has been captured by
        // then.
        await _list!.FilterAsync(filtered.ToList());
    }

    /// <summary>
    /// Only the new key is forwarded; this component's Value changes only when the parent sets it
    /// again.
    /// </summary>
    private Task OnChangeAsync(ChangeEventArgs<Guid, TItem> args) => ValueChanged.InvokeAsync(args.Value);
}
