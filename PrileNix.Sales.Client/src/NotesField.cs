/*
 * Renders a full-width notes field whose text belongs to the parent: edits and the copy action
 * both leave through ValueChanged, and the new text only shows once the parent passes Value back.
 * OnParametersSet runs before each render and keeps the slot's parameter dictionary matched to
 * Type.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Collections.Generic;
using PrileNix.Contracts.Client;
using PrileNix.Sales.Contracts;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Inputs;

namespace PrileNix.Sales.Client;

/// <summary>
/// Controlled notes textbox with an extension slot ("sales.document.notes") for plugin modules.
/// When <see cref="OrderNote"/> is non-blank a "Copy from order" action merges it into <see cref="Value"/>.
/// </summary>
public class NotesField : PluginComponentBase
{
    /// <summary>
    /// Holds the parameters handed to the extension slot. Replacing it rather than editing it
    /// leaves any dictionary already given to the slot unchanged.
    /// </summary>
    private Dictionary<string, object?> _slot = new Dictionary<string, object?>();

    [Parameter]
    public string? Value { get; set; }

    [Parameter]
    public EventCallback<string?> ValueChanged { get; set; }

    [Parameter, EditorRequired]
    public SalesDocumentType Type { get; set; }

    [Parameter]
    public string? OrderNote { get; set; }

    protected override void OnParametersSet()
    {
        // The dictionary starts empty, so the first call always builds it. Later calls rebuild it
        // only when Type has changed and otherwise keep the same instance.
        if (!_slot.TryGetValue("DocumentType", out var current) || !Equals(current, Type))
        {
            _slot = new Dictionary<string, object?> { ["DocumentType"] = Type };
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-field");
        // Makes the field span every column of the surrounding grid.
        builder.AddAttribute(2, "style", "grid-column: 1 / -1");

        builder.OpenElement(3, "label");
        builder.AddContent(4, (string)L["Sales.Document.Notes"]);
        builder.CloseElement();

        // Sequence numbers skip 5 and 11. They only need to stay fixed per position so Blazor can
        // diff renders.
        builder.OpenComponent<SfTextBox>(6);
        builder.AddComponentParameter(7, "Value", Value);
        builder.AddComponentParameter(8, "ValueChanged", ValueChanged);
        builder.AddComponentParameter(9, "Multiline", true);
        builder.AddComponentParameter(10, "MaxLength", SalesDocumentNotes.MaxLength);
        builder.CloseComponent();

        builder.OpenComponent<ExtensionSlot>(12);
        builder.AddComponentParameter(13, "Name", "sales.document.notes");
        builder.AddComponentParameter(14, "Parameters", (IDictionary<string, object?>)_slot);
        builder.CloseComponent();

        // A note that is only whitespace also hides the button.
        if (!string.IsNullOrWhiteSpace(OrderNote))
        {
            builder.OpenComponent<SfButton>(15);
            builder.AddComponentParameter(16, "type", "button");
            builder.AddComponentParameter(17, "CssClass", "e-small e-flat");
            // The click hands the merged text from SalesDocumentNotes.With to ValueChanged without
            // setting Value here.
            builder.AddComponentParameter(18, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this,
                    () => ValueChanged.InvokeAsync(SalesDocumentNotes.With(Value, OrderNote))));
            builder.AddAttribute(19, "ChildContent",
                (RenderFragment)(content => content.AddContent(20, (string)L["Sales.Document.NotesFromOrder"])));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }
}
