/*
 * Shows a Syncfusion drop-down for any enum type, keeping the list's values as strings.
 * OnParametersSet turns either the caller's Options or every enum value, each labelled through
 * L.Enum, into string options. BuildRenderTree hands that list and the current Value, as a string,
 * to the drop-down. ChangeAsync parses the chosen string back into the enum before raising
 * ValueChanged.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Syncfusion.Blazor.DropDowns;
using PrileNix.Contracts.Localization;

namespace PrileNix.Contracts.Client;

public class EnumDropDown<TEnum> : ComponentBase where TEnum : struct, Enum
{
    [Parameter]
    public TEnum Value { get; set; }

    [Parameter]
    public EventCallback<TEnum> ValueChanged { get; set; }

    [Parameter]
    public IEnumerable<SelectOption<TEnum>>? Options { get; set; }

    [Parameter]
    public bool Enabled { get; set; } = true;

    [Parameter]
    public string? Width { get; set; }

    [Parameter]
    public string? Placeholder { get; set; }

    [Inject]
    private IStringLocalizer L { get; set; } = null!;

    /// <summary>
    /// Rebuilt on every parameter set; each option's Value is the enum value's ToString().
    /// </summary>
    private List<SelectOption<string>> _options = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SfDropDownList<string, SelectOption<string>>>(0);
        builder.AddComponentParameter(1, "DataSource", _options);
        builder.AddComponentParameter(2, "Value", Value.ToString());
        // Selections come back as strings and go through ChangeAsync rather than straight to
        // ValueChanged.
        builder.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<string>(this, ChangeAsync));
        builder.AddComponentParameter(4, "Enabled", Enabled);
        builder.AddComponentParameter(5, "Width", Width);
        builder.AddComponentParameter(6, "Placeholder", Placeholder);
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(fields =>
        {
            fields.OpenComponent<DropDownListFieldSettings>(8);
            // Tells the drop-down to read its item value and shown text from the Value and Text
            // properties of SelectOption.
            fields.AddComponentParameter(9, "Value", "Value");
            fields.AddComponentParameter(10, "Text", "Text");
            fields.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override void OnParametersSet()
    {
        // Options, when given, replaces the full enum list, so callers can show only a subset or
        // their own labels.
        var source = Options ?? Enum.GetValues<TEnum>().Select(v => new SelectOption<TEnum>(v, L.Enum(v)));
        _options = source.Select(o => new SelectOption<string>(o.Value.ToString(), o.Text)).ToList();
    }

    private Task ChangeAsync(string value)
    {
        // If the string does not parse, or equals the current Value, no callback is raised. For
        // example, picking "Active" while Value is already Active does nothing.
        if (!Enum.TryParse<TEnum>(value, out var parsed) || EqualityComparer<TEnum>.Default.Equals(parsed, Value))
            return Task.CompletedTask;

        return ValueChanged.InvokeAsync(parsed);
    }
}
