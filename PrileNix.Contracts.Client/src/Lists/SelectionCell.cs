using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Syncfusion.Blazor.Buttons;

namespace PrileNix.Contracts.Client.Lists;

/// <summary>
/// The checkbox column editing a <see cref="ListSelection"/>: a page-wide
/// checkbox in the header (about the visible page) and a per row one in every
/// body row (about the whole selection, the page included). Each cell
/// re-renders on the selection's own change notification.
/// </summary>
public class SelectionCell : ComponentBase, IDisposable
{
    private ListSelection? _subscribed;

    [Parameter, EditorRequired]
    public ListSelection Selection { get; set; } = null!;

    /// <summary>The row the checkbox is about; absent for the header one.</summary>
    [Parameter] public ListRow? Row { get; set; }

    [Inject] private IStringLocalizer L { get; set; } = null!;

    /// <summary>
    /// Clicks inside the cell stop propagating, so the grid's own row selection
    /// leaves them alone; the checkbox does the selecting.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "span");

        __builder.AddAttribute(1, "class", "app-select-cell");
        __builder.AddEventStopPropagationAttribute(2, "onclick", true);
        // The row goes into a local so the CheckedChanged lambda acts on the row this render was
        // built for, not on whatever Row holds when the click arrives.
        if (Row is var row && row is not null)
        {
            __builder.OpenComponent<Syncfusion.Blazor.Buttons.SfCheckBox<global::System.Boolean>>(3);
            __builder.AddComponentParameter(4, "Checked", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(
Selection.Contains(row.Id)));
            __builder.AddComponentParameter(5, "CheckedChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::System.Boolean>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, value => Selection.Set(row, value))));
            __builder.AddComponentParameter(6, "aria-label", (object?)L["Lists.SelectRow"]);
            __builder.CloseComponent();
        }
        else
        {
            __builder.OpenComponent<Syncfusion.Blazor.Buttons.SfCheckBox<global::System.Boolean>>(7);
            __builder.AddComponentParameter(8, "Checked", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(
Selection.PageSelected));
            __builder.AddComponentParameter(9, "CheckedChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::System.Boolean>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, value => Selection.SetPage(value))));
            __builder.AddComponentParameter(10, "title", (object?)L["Lists.SelectPage"]);
            __builder.AddComponentParameter(11, "aria-label", (object?)L["Lists.SelectPage"]);
            __builder.CloseComponent();
        }

        __builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // The handlers move only when a different selection instance arrives. The old one is
        // unhooked first, so it no longer keeps this cell alive or re-renders it.
        if (!ReferenceEquals(_subscribed, Selection))
        {
            if (_subscribed is not null)
            {
                _subscribed.Changed -= OnChanged;
            }

            _subscribed = Selection;
            // A repeated parameter set with the same selection skips this, so the handler is never
            // attached twice.
            Selection.Changed += OnChanged;
        }
    }

    /// <summary>
    /// StateHasChanged must run on the renderer's dispatcher, and the Changed event may be raised
    /// outside it. The returned task is discarded.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        // Null when parameters were never set, so there is nothing to unhook.
        if (_subscribed is not null)
        {
            _subscribed.Changed -= OnChanged;
        }
    }
}
