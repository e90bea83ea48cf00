/*
 * Renders one labelled input per parameter definition, picking a control by its type, and writes
 * every edit as a string, or null, into the caller's Values dictionary before raising
 * ValuesChanged. Select options come from the definition itself or, when an endpoint is set, from
 * an API list that OnParametersSetAsync fetches once per endpoint and caches. Date ranges show a
 * dropdown of preset periods. Picking its custom entry stores a default range and reveals two date
 * pickers, whose values SetRange writes and Range parses back. Keys listed in Locked render
 * disabled, optionally with a localized hint below.
 */
using PrileNix.Contracts.Client.Forms;
using PrileNix.Contracts.Forms;
using PrileNix.Contracts.Settings;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Calendars;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Inputs;

namespace PrileNix.Contracts.Client.Settings;

/// <summary>
/// Parametre editoru -- secenekler tanimin kendisinden ya da bir API katalogundan gelir;
/// tip -> denetim: donem (hazir donemler + ozel tarih araligi) / secenek / sayi /
/// evet-hayır / serbest metin.
/// </summary>
public class ParameterEditor : ComponentBase
{
    /// <summary>
    /// Row type bound to every dropdown here; OptionFields maps the dropdown's value and text
    /// fields to these two properties.
    /// </summary>
    private sealed record Option(string Value, string Text);

    [Inject]
    private IApiClient Api { get; set; }

    [Inject]
    private IStringLocalizer L { get; set; }

    [Parameter, EditorRequired]
    public IReadOnlyList<ParameterDefinitionDto> Definitions { get; set; } = [];

    [Parameter]
    public IReadOnlyCollection<string> Locked { get; set; } = [];

    // kilit bir gerekceye baglanabilir; kilitli alanin altinda gosterilir
    [Parameter]
    public string LockedHintKey { get; set; }

    [Parameter, EditorRequired]
    public Dictionary<string, string> Values { get; set; } = [];

    [Parameter]
    public EventCallback ValuesChanged { get; set; }

    /// <summary>
    /// Options per endpoint. A failed fetch stores an empty list, so that endpoint is not requested
    /// again.
    /// </summary>
    private readonly Dictionary<string, List<Option>> _loaded = [];

    private static readonly RenderFragment OptionFields = fields =>
    {
        fields.OpenComponent<DropDownListFieldSettings>(0);
        fields.AddComponentParameter(1, "Value", "Value");
        fields.AddComponentParameter(2, "Text", "Text");
        fields.CloseComponent();
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        foreach (var definition in Definitions)
        {
            // Each control takes this flag, so a locked key is still shown with its value but
            // cannot be changed.
            var editable = !Locked.Contains(definition.Key);

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "app-field");
            builder.OpenElement(2, "label");
            builder.AddAttribute(3, "class", "app-label");
            builder.AddContent(4, L[definition.LabelKey].Value);
            builder.CloseElement();

            switch (definition.Type)
            {
                case ParameterType.DateRange:
                    // Decided before the dropdown so that a stored explicit range, which is not
                    // among PeriodOptions, shows as the custom entry.
                    var custom = IsCustomRange(definition);
                    builder.OpenComponent<SfDropDownList<string, Option>>(5);
                    builder.AddComponentParameter(6, "DataSource", PeriodOptions());
                    builder.AddComponentParameter(7, "Value", custom ? CustomRange : Get(definition));
                    builder.AddComponentParameter(8, "Enabled", editable);
                    builder.AddComponentParameter(9, "ValueChanged",
                        EventCallback.Factory.Create<string>(this, v => SetPeriod(definition, v)));
                    builder.AddAttribute(10, "ChildContent", OptionFields);
                    builder.CloseComponent();
                    if (custom)
                    {
                        // Both pickers capture this render-time pair, so changing one end rewrites
                        // the range with the other end unchanged.
                        var range = Range(definition);
                        builder.OpenElement(14, "div");
                        builder.AddAttribute(15, "class", "app-range");
                        builder.OpenComponent<SfDatePicker<DateTime?>>(16);
                        builder.AddComponentParameter(17, "Value", range.From);
                        builder.AddComponentParameter(11, "Enabled", editable);
                        // SetRange writes nothing until both ends are set, so a half-filled range
                        // never replaces the stored value.
                        builder.AddComponentParameter(18, "ValueChanged",
                            EventCallback.Factory.Create<DateTime?>(this, v => SetRange(definition, v, range.To)));
                        builder.CloseComponent();
                        builder.AddMarkupContent(19, "\n");
                        builder.OpenComponent<SfDatePicker<DateTime?>>(20);
                        builder.AddComponentParameter(21, "Value", range.To);
                        builder.AddComponentParameter(12, "Enabled", editable);
                        builder.AddComponentParameter(22, "ValueChanged",
                            EventCallback.Factory.Create<DateTime?>(this, v => SetRange(definition, range.From, v)));
                        builder.CloseComponent();
                        builder.CloseElement();
                    }
                    break;

                case ParameterType.Select:
                    builder.OpenComponent<SfDropDownList<string, Option>>(23);
                    builder.AddComponentParameter(24, "DataSource", ChoiceOptions(definition));
                    builder.AddComponentParameter(25, "Value", Get(definition));
                    builder.AddComponentParameter(26, "Enabled", editable);
                    builder.AddComponentParameter(27, "ValueChanged",
                        EventCallback.Factory.Create<string>(this, v => Set(definition, v)));
                    // The clear button and the "all" placeholder appear only without a default;
                    // clearing reaches Set, which stores null.
                    builder.AddComponentParameter(28, "ShowClearButton", definition.DefaultValue == null);
                    builder.AddComponentParameter(29, "Placeholder",
                        definition.DefaultValue == null ? L["Common.All"].Value : null);
                    builder.AddAttribute(30, "ChildContent", OptionFields);
                    builder.CloseComponent();
                    break;

                case ParameterType.Number:
                    builder.OpenComponent<SfNumericTextBox<decimal?>>(34);
                    builder.AddComponentParameter(35, "ShowSpinButton", false);
                    // Stored with the invariant culture, so Number parses it back whatever the UI
                    // culture is; for example 1234.5 is kept as "1234.5".
                    builder.AddComponentParameter(36, "Format", "#,##0.####");
                    builder.AddComponentParameter(37, "Value", Number(definition));
                    builder.AddComponentParameter(38, "Enabled", editable);
                    builder.AddComponentParameter(39, "ValueChanged",
                        EventCallback.Factory.Create<decimal?>(this,
                            v => Set(definition, v?.ToString(System.Globalization.CultureInfo.InvariantCulture))));
                    builder.CloseComponent();
                    break;

                case ParameterType.Boolean:
                    builder.OpenElement(40, "div");
                    builder.OpenComponent<SfCheckBox<bool>>(41);
                    // Unchecked when the value is missing or is not a parsable boolean.
                    builder.AddComponentParameter(42, "Checked", bool.TryParse(Get(definition), out var on) && on);
                    builder.AddComponentParameter(43, "Disabled", !editable);
                    builder.AddComponentParameter(44, "CheckedChanged",
                        EventCallback.Factory.Create<bool>(this, v => Set(definition, v ? "true" : "false")));
                    builder.CloseComponent();
                    builder.CloseElement();
                    break;

                default:
                    builder.OpenComponent<SfTextBox>(45);
                    builder.AddComponentParameter(46, "Value", Get(definition));
                    builder.AddComponentParameter(47, "Enabled", editable);
                    builder.AddComponentParameter(48, "ValueChanged",
                        EventCallback.Factory.Create<string>(this, v => Set(definition, v)));
                    builder.CloseComponent();
                    break;
            }

            // The hint appears only under locked fields, and only when a hint key is given.
            if (!editable && LockedHintKey is { } hint)
            {
                builder.OpenElement(49, "small");
                builder.AddAttribute(50, "class", "app-message");
                builder.AddContent(51, L[hint].Value);
                builder.CloseElement();
            }

            builder.CloseElement();
        }
    }

    protected override async Task OnParametersSetAsync()
    {
        // Only Select definitions with an endpoint not yet in the cache are fetched, one after
        // another, before the render that follows.
        foreach (var d in Definitions)
            if (d.Type == ParameterType.Select && d.OptionsEndpoint != null && !_loaded.ContainsKey(d.OptionsEndpoint))
                try
                {
                    _loaded[d.OptionsEndpoint] = [.. (await Api.GetAsync<List<FormOptionDto>>(d.OptionsEndpoint))
                        .Select(o => new Option(o.Value, FormText.Option(L, o)))];
                }
                catch (ApiException) { _loaded[d.OptionsEndpoint] = []; }
    }

    private string Get(ParameterDefinitionDto definition) => Values.GetValueOrDefault(definition.Key);

    private async Task Set(ParameterDefinitionDto definition, string value)
    {
        // Empty or whitespace input keeps the key but sets its value to null, which later reads
        // treat the same as a missing key.
        Values[definition.Key] = string.IsNullOrWhiteSpace(value) ? null : value;
        await ValuesChanged.InvokeAsync();
    }

    /// <summary>
    /// Unparsable or missing text yields null, which leaves the numeric box empty.
    /// </summary>
    private decimal? Number(ParameterDefinitionDto definition) =>
        decimal.TryParse(Get(definition), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : null;

    private List<Option> ChoiceOptions(ParameterDefinitionDto d) => d.OptionsEndpoint == null
        ? [.. (d.Options ?? []).Select(o => new Option(o.Value, FormText.Option(L, o)))]
        : _loaded.GetValueOrDefault(d.OptionsEndpoint) ?? [];

    // periyot secimi: hazir donemler + ozel aralik
    private const string CustomRange = "$custom";
    /// <summary>
    /// Keys whose custom entry was picked here. IsCustomRange treats them as custom whatever their
    /// stored value is.
    /// </summary>
    private readonly HashSet<string> _customPeriods = [];

    private List<Option> PeriodOptions()
    {
        List<Option> all = [.. Periods.Relative.Select(p => new Option(p, L[Periods.LabelKey(p)].Value))];
        all.Add(new Option(CustomRange, L["Period.custom"].Value));
        return all;
    }

    private bool IsCustomRange(ParameterDefinitionDto definition)
    {
        if (_customPeriods.Contains(definition.Key)) return true;   // "Özel"e tıklandı, aralık tamamlanıyor
        var v = Get(definition);
        // Any non-null value that is not a preset period name is taken to be a saved explicit
        // range.
        return v != null && !Periods.Relative.Contains(v);          // kayıtlı tam tarih aralığı
    }

    private async Task SetPeriod(ParameterDefinitionDto definition, string value)
    {
        if (value == CustomRange)
        {
            _customPeriods.Add(definition.Key);
            var today = DateTime.Today;
            // The range runs from 30 days before today through today. Range can read it back only
            // if DateRange writes two yyyy-MM-dd dates joined by "..".
            await Set(definition, new DateRange(DateOnly.FromDateTime(today.AddDays(-30)),
                DateOnly.FromDateTime(today)).ToString());
        }
        else
        {
            // Leaving custom mode drops the key from the set, so the pickers disappear once the
            // preset value is stored.
            _customPeriods.Remove(definition.Key);
            await Set(definition, value);
        }
    }

    private (DateTime? From, DateTime? To) Range(ParameterDefinitionDto definition)
    {
        // A value without exactly two parts, or with a part not in yyyy-MM-dd form, gives (null,
        // null), which leaves both pickers empty.
        var parts = Get(definition)?.Split("..") ?? [];
        return parts.Length == 2
            && DateTime.TryParseExact(parts[0], "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var from)
            && DateTime.TryParseExact(parts[1], "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var to)
            ? (from, to) : (null, null);
    }

    // iki uc da secilmeden yazilmaz; ters sirali uclar yer degistirir
    private async Task SetRange(ParameterDefinitionDto definition, DateTime? from, DateTime? to)
    {
        if (from == null || to == null) return;
        // When the chosen start is later than the end, the two are swapped, so the stored range is
        // always in ascending order.
        var (min, max) = from <= to ? (from.Value, to.Value) : (to.Value, from.Value);
        await Set(definition, new DateRange(DateOnly.FromDateTime(min), DateOnly.FromDateTime(max)).ToString());
    }
}
