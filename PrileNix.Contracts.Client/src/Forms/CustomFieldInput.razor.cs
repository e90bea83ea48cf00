/*
 * Renders one editor for a custom form field and keeps its value as a string in the shared Values
 * dictionary under Field.Key. The control is chosen by Field.Type. Numbers are written in
 * invariant culture, dates as yyyy-MM-dd and checkboxes as "true" or "false", and the read
 * properties parse them back, so text that does not parse shows as an empty control. Dictionary
 * fields load their options from the API in OnParametersSetAsync, and only when the dictionary key
 * changes. Every edit goes through Set, which changes Values in place and then raises OnChanged
 * for the parent.
 */
using PrileNix.Contracts.Dictionaries;
using PrileNix.Contracts.Forms;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Calendars;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Inputs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using System.Globalization;

namespace PrileNix.Contracts.Client.Forms;

public class CustomFieldInput : ComponentBase
{
    [Inject] private IApiClient Api { get; set; } = null!;
    [Inject] private IStringLocalizer L { get; set; } = null!;

    [Parameter, EditorRequired] public CustomFieldDto Field { get; set; } = null!;
    /// <summary>
    /// Set changes this dictionary in place, so the parent sees each edit without any copy being
    /// passed back.
    /// </summary>
    [Parameter, EditorRequired] public Dictionary<string, string> Values { get; set; } = null!;
    [Parameter] public EventCallback OnChanged { get; set; }
    [Parameter] public string Width { get; set; } = "100%";

    /// <summary>The entries of this field's dictionary, fetched from its fixed endpoint.</summary>
    private IReadOnlyList<FormOptionDto> _entries = Array.Empty<FormOptionDto>();
    /// <summary>
    /// The dictionary key whose entries are held in _entries; comparing against it stops a refetch
    /// on every parameter update.
    /// </summary>
    private string? _entriesOf;

    /// <summary>
    /// If Pick returns "Amount" for a required field, the result is "Amount *"; optional fields get
    /// no suffix.
    /// </summary>
    public static string Label(IStringLocalizer localizer, CustomFieldDto field)
        => FormText.Pick(localizer, field.Labels, null, field.Key) + (field.Required ? " *" : "");

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Each case opens exactly one component and returns, and every branch uses its own
        // sequence numbers so the diff stays stable when Field.Type changes.
        switch (Field.Type)
        {
            case CustomFieldType.Number:
                __builder.OpenComponent<SfNumericTextBox<decimal?>>(0);
                __builder.AddComponentParameter(1, "Value", Number);
                // The value is stored in invariant culture, so 1.5 becomes "1.5" whatever the UI
                // culture is, matching how Number parses it; a cleared box gives null, and Set
                // removes the key.
                __builder.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<decimal?>(this,
                    v => Set(v.HasValue ? v.Value.ToString(CultureInfo.InvariantCulture) : null)));
                __builder.AddComponentParameter(3, "ShowSpinButton", false);
                __builder.AddComponentParameter(4, "Width", Width);
                __builder.CloseComponent();
                return;

            case CustomFieldType.Date:
                __builder.OpenComponent<SfDatePicker<DateTime?>>(5);
                __builder.AddComponentParameter(6, "Value", Date);
                __builder.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this,
                    v => Set(v.HasValue ? v.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null)));
                __builder.AddComponentParameter(8, "Width", Width);
                __builder.CloseComponent();
                return;

            case CustomFieldType.Checkbox:
                __builder.OpenComponent<SfCheckBox<bool>>(9);
                // Only the exact text "true" checks the box; a missing key or any other text shows
                // unchecked.
                __builder.AddComponentParameter(10, "Checked", Text == "true");
                __builder.AddComponentParameter(11, "CheckedChanged", EventCallback.Factory.Create<bool>(this,
                    v => Set(v ? "true" : "false")));
                __builder.CloseComponent();
                return;

            case CustomFieldType.Select:
                __builder.OpenComponent<SfDropDownList<string, FormOptionDto>>(12);
                // Select fields take their options from the field definition itself, with no
                // fetch.
                __builder.AddComponentParameter(13, "DataSource", (IEnumerable<FormOptionDto>)Field.Options);
                __builder.AddComponentParameter(14, "Value", Text);
                __builder.AddComponentParameter(15, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Set(v)));
                __builder.AddComponentParameter(16, "ShowClearButton", true);
                __builder.AddComponentParameter(17, "Width", Width);
                __builder.AddAttribute(18, "ChildContent", (RenderFragment)(__builder2 =>
                {
                    __builder2.OpenComponent<DropDownListTemplates<FormOptionDto>>(19);
                    __builder2.AddAttribute(20, "ItemTemplate", (RenderFragment<FormOptionDto>)(context => __builder3 =>
                    {
                        __builder3.AddContent(21, FormText.Option(L, context));
                    }));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(22, "\n            ");
                    __builder2.OpenComponent<DropDownListFieldSettings>(23);
                    // Both the stored value and the matched text use the option's Value property,
                    // while the item template shows the localized label from FormText.Option.
                    __builder2.AddComponentParameter(24, "Value", "Value");
                    __builder2.AddComponentParameter(25, "Text", "Value");
                    __builder2.CloseComponent();
                }));
                __builder.CloseComponent();
                return;

            case CustomFieldType.Dictionary:
                __builder.OpenComponent<SfDropDownList<string, FormOptionDto>>(26);
                // Empty until the fetch in OnParametersSetAsync completes, and it stays empty if
                // the fetch failed.
                __builder.AddComponentParameter(27, "DataSource", (IEnumerable<FormOptionDto>)_entries);
                __builder.AddComponentParameter(28, "Value", Text);
                __builder.AddComponentParameter(29, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Set(v)));
                __builder.AddComponentParameter(30, "ShowClearButton", true);
                __builder.AddComponentParameter(31, "AllowFiltering", true);
                __builder.AddComponentParameter(32, "Width", Width);
                __builder.AddAttribute(33, "ChildContent", (RenderFragment)(__builder2 =>
                {
                    __builder2.OpenComponent<DropDownListTemplates<FormOptionDto>>(34);
                    __builder2.AddAttribute(35, "ItemTemplate", (RenderFragment<FormOptionDto>)(context => __builder3 =>
                    {
                        __builder3.AddContent(36, FormText.Option(L, context));
                    }));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(37, "\n            ");
                    __builder2.OpenComponent<DropDownListFieldSettings>(38);
                    __builder2.AddComponentParameter(39, "Value", "Value");
                    __builder2.AddComponentParameter(40, "Text", "Value");
                    __builder2.CloseComponent();
                }));
                __builder.CloseComponent();
                return;

            // Every other field type is a plain text box; text is stored as typed, and blank or
            // whitespace-only text removes the key.
            default:
                __builder.OpenComponent<SfTextBox>(41);
                __builder.AddComponentParameter(42, "Value", Text);
                __builder.AddComponentParameter(43, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Set(v)));
                __builder.AddComponentParameter(44, "Width", Width);
                __builder.CloseComponent();
                return;
        }
    }

    protected override async Task OnParametersSetAsync()
    {
        // The fetch runs only for a Dictionary field that names a dictionary whose entries are not
        // already loaded.
        if (Field.Type == CustomFieldType.Dictionary && Field.Dictionary is { } key && _entriesOf != key)
        {
            // The key is recorded before the await, so a parameter update during the fetch does
            // not start a second request, and a failed key is not retried.
            _entriesOf = key;
            try
            {
                _entries = await Api.GetAsync<List<FormOptionDto>>(DictionaryNames.OptionsEndpoint(key));
            }
            catch (ApiException)
            {
                // An API failure leaves the list empty instead of breaking the form; other
                // exceptions still propagate.
                _entries = Array.Empty<FormOptionDto>();
            }
        }
    }

    /// <summary>
    /// Null when the field has no entry yet.
    /// </summary>
    private string? Text => Values.GetValueOrDefault(Field.Key);
    /// <summary>
    /// NumberStyles.Float accepts a sign, a decimal point and an exponent but no thousands
    /// separator, so "1e3" gives 1000 and "1,000" gives null.
    /// </summary>
    private decimal? Number => decimal.TryParse(Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
    /// <summary>
    /// Text with a time part or any other layout gives null, so the picker shows empty.
    /// </summary>
    private DateTime? Date => DateTime.TryParseExact(Text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var v) ? v : null;

    private Task Set(string? value)
    {
        // Blank input removes the key, so Values only ever holds non-blank entries; non-blank text
        // is kept as given, including its surrounding spaces.
        if (string.IsNullOrWhiteSpace(value))
            Values.Remove(Field.Key);
        else
            Values[Field.Key] = value;
        // Raised after every change, including removals.
        return OnChanged.InvokeAsync();
    }
}
