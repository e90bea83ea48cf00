// Stand-in for Syncfusion.Blazor (Syncfusion.Blazor.DropDowns): drop-down list, combo box and
// multi-select over their DataSource, with Fields mapping Text/Value, local or caller-driven filtering
// and a plain HTML popup list.
using System.Collections;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Syncfusion.Blazor.DropDowns;

/// <summary>
/// Only StartsWith and Contains exist here; Syncfusion's FilterType also has EndsWith.
/// </summary>
public enum FilterType { StartsWith, Contains }
/// <summary>
/// Syncfusion's VisualMode also has Default and CheckBox modes, which this stub lacks.
/// </summary>
public enum VisualMode { Box, Delimiter }

/// <summary>The drop-downs' ValueChange argument (DropDowns only; the check box has a one-type one).</summary>
public class ChangeEventArgs<TValue, TItem>
{
    /// <summary>
    /// Only Value is carried; Syncfusion's ChangeEventArgs also gives the chosen item through
    /// ItemData.
    /// </summary>
    public TValue Value { get; set; } = default!;
}

public class FilteringEventArgs
{
    public string Text { get; set; } = "";
    /// <summary>Set by the handler to skip the local filtering; it then supplies the items itself.</summary>
    public bool PreventDefaultAction { get; set; }
}

/// <summary>Raised before the popup opens.</summary>
public class BeforeOpenEventArgs;

internal interface IDropDownOwner
{
    void SetFields(string? text, string? value);
    void Attach(object part);
    void Refresh();
}

/// <summary>Stand-in base of the field settings: names of the item properties holding text and value.</summary>
public abstract class StandInFieldSettings : SfBase
{
    [Parameter] public string? Text { get; set; }
    [Parameter] public string? Value { get; set; }
    [CascadingParameter] internal IDropDownOwner? Owner { get; set; }
    protected override void OnParametersSet() => Owner?.SetFields(Text, Value);
}

public class DropDownListFieldSettings : StandInFieldSettings;
public class MultiSelectFieldSettings : StandInFieldSettings;
public class ComboBoxFieldSettings : StandInFieldSettings;

/// <summary>Stand-in base of the event and template holders: they register with their drop-down.</summary>
public abstract class StandInDropDownPart : SfBase
{
    [CascadingParameter] internal IDropDownOwner? Owner { get; set; }
    protected override void OnInitialized() => Owner?.Attach(this);
    protected override void OnParametersSet() => Owner?.Refresh();
}

public class DropDownListEvents<TValue, TItem> : StandInDropDownPart
{
    [Parameter] public EventCallback<FilteringEventArgs> Filtering { get; set; }
    [Parameter] public EventCallback<ChangeEventArgs<TValue, TItem>> ValueChange { get; set; }
}

/// <summary>
/// Only Filtering and OnOpen are offered, so choosing, removing or clearing items in SfMultiSelect
/// raises no ValueChange here, unlike Syncfusion's MultiSelectEvents.
/// </summary>
public class MultiSelectEvents<TValue, TItem> : StandInDropDownPart
{
    [Parameter] public EventCallback<FilteringEventArgs> Filtering { get; set; }
    [Parameter] public EventCallback<BeforeOpenEventArgs> OnOpen { get; set; }
}

public class DropDownListTemplates<TItem> : StandInDropDownPart
{
    [Parameter] public RenderFragment<TItem>? ItemTemplate { get; set; }
}

/// <summary>Stand-in base of the drop-downs: data, fields, filtering and the popup list.</summary>
public abstract class StandInDropDownBase<TValue, TItem> : StandInInputBase<TValue>, IDropDownOwner
{
    [Parameter] public IEnumerable<TItem>? DataSource { get; set; }
    [Parameter] public bool AllowFiltering { get; set; }
    [Parameter] public FilterType FilterType { get; set; }
    [Parameter] public string? PopupWidth { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    private string? _textField, _valueField;
    private readonly List<object> _parts = [];
    private StandInPart? _part;
    private ElementReference _box, _filterBox;
    private IEnumerable<TItem>? _lastSource;
    private List<TItem>? _filtered;
    private bool _prevent, _focusFilter;
    private string _filterText = "";
    private int _focus = -1;
    protected bool IsOpen { get; private set; }

    protected abstract string Kind { get; }
    protected abstract EventCallback<FilteringEventArgs> Filtering { get; }
    protected abstract bool IsSelected(TItem item);
    protected abstract Task ChooseAsync(TItem item);
    protected abstract void RenderSelection(RenderTreeBuilder b);
    protected virtual Task<bool> BeforeOpenAsync() => Task.FromResult(true);
    protected virtual int DebounceDelayMs => 0;
    protected T? Part<T>() where T : class => _parts.OfType<T>().LastOrDefault();
    protected IEnumerable<TItem> Source => DataSource ?? [];

    void IDropDownOwner.SetFields(string? text, string? value)
    {
        if (_textField == text && _valueField == value) return;
        (_textField, _valueField) = (text, value);
        _part?.Refresh();
    }

    void IDropDownOwner.Attach(object part) => _parts.Add(part);
    void IDropDownOwner.Refresh() => _part?.Refresh();

    protected object? ValueOf(TItem item) => _valueField is null && Reflect.IsScalar(item) ? item : Reflect.Get(item, _valueField ?? "Value");
    protected string TextOf(TItem item) => Reflect.Display(_textField is null && Reflect.IsScalar(item) ? item : Reflect.Get(item, _textField ?? "Text"));

    protected static bool Same(object? itemValue, object? value) =>
        Equals(itemValue, value) || itemValue is not null && value is not null && Reflect.Display(itemValue) == Reflect.Display(value);

    protected void RenderItem(RenderTreeBuilder b, int seq, TItem item)
    {
        if (Part<DropDownListTemplates<TItem>>()?.ItemTemplate is { } template) b.AddContent(seq, template(item));
        else b.AddContent(seq + 1, TextOf(item));
    }

    private List<TItem> Shown()
    {
        if (_filtered is not null) return _filtered;
        if (_prevent || _filterText.Length == 0) return Source.ToList();
        return Source.Where(i => FilterType == FilterType.Contains
            ? TextOf(i).Contains(_filterText, StringComparison.CurrentCultureIgnoreCase)
            : TextOf(i).StartsWith(_filterText, StringComparison.CurrentCultureIgnoreCase)).ToList();
    }

    protected override void OnParametersSet()
    {
        if (ReferenceEquals(_lastSource, DataSource)) return;
        _lastSource = DataSource;
        _filtered = null;
    }

    /// <summary>Shows the given items in the open list (a caller's own filtering).</summary>
    public Task FilterAsync(IEnumerable<TItem> data, object? query = null)
    {
        // The query argument is ignored and the data is shown exactly as given, whereas Syncfusion
        // applies the Query to it first.
        _filtered = data.ToList();
        _focus = _filtered.Count > 0 ? 0 : -1;
        _part?.Refresh();
        return Task.CompletedTask;
    }

    public ValueTask FocusAsync() => _box.FocusAsync();

    public Task ShowPopupAsync() => OpenAsync();

    protected async Task OpenAsync()
    {
        if (!Enabled || IsOpen || !await BeforeOpenAsync()) return;
        IsOpen = true;
        _focusFilter = AllowFiltering;
        _focus = Shown().FindIndex(IsSelected);
        StateHasChanged();
    }

    private Task ToggleAsync()
    {
        if (!IsOpen) return OpenAsync();
        Close();
        return Task.CompletedTask;
    }

    protected void Close()
    {
        IsOpen = false;
        _filterText = "";
        _filtered = null;
        _prevent = false;
    }

    private CancellationTokenSource? _debounce;

    private async Task FilterTextAsync(string text)
    {
        _filterText = text;
        if (DebounceDelayMs > 0)
        {
            _debounce?.Cancel();
            var token = (_debounce = new CancellationTokenSource()).Token;
            try { await Task.Delay(DebounceDelayMs, token); } catch (TaskCanceledException) { return; }
        }
        _filtered = null;
        var args = new FilteringEventArgs { Text = text };
        await Filtering.InvokeAsync(args);
        _prevent = args.PreventDefaultAction;
        _focus = Shown().Count > 0 ? 0 : -1;
    }

    private async Task KeyAsync(KeyboardEventArgs e)
    {
        if (!IsOpen)
        {
            if (e.Key is "ArrowDown" or "Enter" or " " or "F4") await OpenAsync();
            return;
        }
        var shown = Shown();
        switch (e.Key)
        {
            case "ArrowDown": _focus = Math.Min(shown.Count - 1, _focus + 1); break;
            case "ArrowUp": _focus = Math.Max(0, _focus - 1); break;
            case "Enter" when _focus >= 0 && _focus < shown.Count: await ChooseAsync(shown[_focus]); break;
            case "Escape" or "Tab": Close(); break;
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_focusFilter && IsOpen)
        {
            _focusFilter = false;
            await _filterBox.FocusAsync();
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenComponent<CascadingValue<IDropDownOwner>>(0);
        b.AddComponentParameter(1, "Value", this);
        b.AddComponentParameter(2, "IsFixed", true);
        b.AddComponentParameter(3, "ChildContent", ChildContent);
        b.CloseComponent();
        b.OpenComponent<StandInPart>(4);
        b.AddComponentParameter(5, "Content", (RenderFragment)RenderControl);
        b.AddComponentReferenceCapture(6, p => _part = (StandInPart)p);
        b.CloseComponent();
    }

    private void RenderControl(RenderTreeBuilder b)
    {
        OpenWrapper(b, Kind, style: "position:relative");
        b.OpenElement(10, "span");
        b.AddAttribute(11, "class", "e-input e-dropdownbase");
        b.AddAttribute(12, "tabindex", Enabled ? "0" : "-1");
        b.AddAttribute(13, "role", "combobox");
        b.AddAttribute(14, "aria-expanded", IsOpen ? "true" : "false");
        b.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAsync));
        b.AddAttribute(16, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, KeyAsync));
        b.AddEventStopPropagationAttribute(17, "onkeydown", IsOpen);
        b.AddElementReferenceCapture(18, e => _box = e);
        RenderSelection(b);
        b.CloseElement();
        ClearButton(b, 20, ClearAsync);
        b.OpenElement(30, "span");
        b.AddAttribute(31, "class", "e-input-group-icon e-ddl-icon");
        b.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAsync));
        b.AddContent(33, "▾");
        b.CloseElement();
        if (IsOpen) RenderPopup(b);
        b.CloseElement();
    }

    protected abstract Task ClearAsync();

    private void RenderPopup(RenderTreeBuilder b)
    {
        b.OpenElement(40, "div");
        b.AddAttribute(41, "class", "e-popup-backdrop");
        b.AddAttribute(42, "style", "position:fixed;inset:0;z-index:1100");
        b.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        b.CloseElement();
        b.OpenElement(44, "div");
        b.AddAttribute(45, "class", Css("e-popup e-popup-open e-dropdownbase", Kind));
        b.AddAttribute(46, "style", $"position:absolute;left:0;top:100%;z-index:1101;min-width:100%;{(PopupWidth is null ? "" : "width:" + Size(PopupWidth))}");
        if (AllowFiltering)
        {
            b.OpenElement(47, "input");
            b.AddAttribute(48, "class", "e-input e-input-filter");
            b.AddAttribute(49, "value", _filterText);
            b.AddAttribute(50, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => FilterTextAsync(e.Value as string ?? "")));
            b.AddAttribute(51, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, KeyAsync));
            b.AddEventStopPropagationAttribute(52, "onkeydown", true);
            b.AddElementReferenceCapture(53, e => _filterBox = e);
            b.CloseElement();
        }
        var shown = Shown();
        if (shown.Count == 0)
        {
            b.OpenElement(66, "div");
            b.AddAttribute(67, "class", "e-nodata");
            b.AddContent(68, Caption("DropDowns_NoRecords"));
            b.CloseElement();
        }
        else
        {
            b.OpenElement(56, "ul");
            b.AddAttribute(57, "class", "e-list-parent e-ul");
            b.AddAttribute(58, "role", "listbox");
            for (var i = 0; i < shown.Count; i++)
            {
                var item = shown[i];
                b.OpenElement(59, "li");
                b.AddAttribute(60, "class", Css("e-list-item", IsSelected(item) ? "e-active" : null, i == _focus ? "e-item-focus" : null));
                b.AddAttribute(61, "role", "option");
                b.AddAttribute(62, "aria-selected", IsSelected(item) ? "true" : "false");
                b.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChooseAsync(item)));
                RenderItem(b, 64, item);
                b.CloseElement();
            }
            b.CloseElement();
        }
        b.CloseElement();
    }
}

/// <summary>Picks one item; Value is the chosen item's value field.</summary>
public class SfDropDownList<TValue, TItem> : StandInDropDownBase<TValue, TItem>
{
    protected override string Kind => "e-ddl";
    private DropDownListEvents<TValue, TItem>? Events => Part<DropDownListEvents<TValue, TItem>>();
    protected override EventCallback<FilteringEventArgs> Filtering => Events?.Filtering ?? default;
    protected override bool IsSelected(TItem item) => Same(ValueOf(item), Value);

    protected override async Task ChooseAsync(TItem item)
    {
        Close();
        if (!Reflect.TryConvert<TValue>(ValueOf(item), out var value)) return;
        await ChangeAsync(value);
    }

    private async Task ChangeAsync(TValue value)
    {
        if (EqualityComparer<TValue>.Default.Equals(value, Value)) return;
        await SetValueAsync(value);
        if (Events is { } events) await events.ValueChange.InvokeAsync(new ChangeEventArgs<TValue, TItem> { Value = value });
    }

    protected override Task ClearAsync() => ChangeAsync(default!);

    protected override void RenderSelection(RenderTreeBuilder b)
    {
        foreach (var item in Source)
        {
            if (!IsSelected(item)) continue;
            RenderItem(b, 100, item);
            return;
        }
        b.OpenElement(102, "span");
        b.AddAttribute(103, "class", "e-placeholder");
        b.AddContent(104, InnerPlaceholder);
        b.CloseElement();
    }
}

/// <summary>Picks one item, as the drop-down list does (custom values are not offered).</summary>
public class SfComboBox<TValue, TItem> : SfDropDownList<TValue, TItem>
{
    /// <summary>
    /// AllowCustom is never read: the box has no typed input, so no custom value can be entered,
    /// whereas Syncfusion's combo box lets the user type one when AllowCustom is true.
    /// </summary>
    [Parameter] public bool AllowCustom { get; set; }
    protected override string Kind => "e-combobox";
}

/// <summary>Picks several items; Value is an array or list of their value fields.</summary>
public class SfMultiSelect<TValue, TItem> : StandInDropDownBase<TValue, TItem>
{
    [Parameter] public VisualMode Mode { get; set; }
    [Parameter] public int DebounceDelay { get; set; }

    protected override string Kind => "e-multiselect";
    protected override int DebounceDelayMs => DebounceDelay;
    private MultiSelectEvents<TValue, TItem>? Events => Part<MultiSelectEvents<TValue, TItem>>();
    protected override EventCallback<FilteringEventArgs> Filtering => Events?.Filtering ?? default;
    private List<object?> Chosen => (Value as IEnumerable)?.Cast<object?>().ToList() ?? [];
    protected override bool IsSelected(TItem item) => Chosen.Any(v => Same(ValueOf(item), v));

    protected override async Task<bool> BeforeOpenAsync()
    {
        // The OnOpen argument has no Cancel property and this override always returns true, so a
        // handler cannot stop the popup opening, which it can in Syncfusion by setting Cancel.
        if (Events is { } events) await events.OnOpen.InvokeAsync(new BeforeOpenEventArgs());
        return true;
    }

    protected override Task ChooseAsync(TItem item)
    {
        var chosen = Chosen;
        var index = chosen.FindIndex(v => Same(ValueOf(item), v));
        if (index >= 0) chosen.RemoveAt(index); else chosen.Add(ValueOf(item));
        return SetAsync(chosen);
    }

    private Task SetAsync(List<object?> values)
    {
        var type = typeof(TValue);
        var element = type.IsArray ? type.GetElementType()! : type.GetGenericArguments()[0];
        var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(element))!;
        foreach (var v in values)
            list.Add(v is null || element.IsInstanceOfType(v) ? v : Convert.ChangeType(v, Nullable.GetUnderlyingType(element) ?? element));
        object result = list;
        if (type.IsArray)
        {
            var array = Array.CreateInstance(element, list.Count);
            list.CopyTo(array, 0);
            result = array;
        }
        return SetValueAsync((TValue)result);
    }

    protected override Task ClearAsync() => SetAsync([]);

    protected override void RenderSelection(RenderTreeBuilder b)
    {
        var chosen = Chosen;
        if (chosen.Count == 0)
        {
            b.OpenElement(100, "span");
            b.AddAttribute(101, "class", "e-placeholder");
            b.AddContent(102, InnerPlaceholder);
            b.CloseElement();
            return;
        }
        var items = chosen.Select(v => (Value: v, Item: Source.Where(i => Same(ValueOf(i), v)).Take(1).ToList())).ToList();
        string Label((object? Value, List<TItem> Item) c) => c.Item.Count > 0 ? TextOf(c.Item[0]) : Reflect.Display(c.Value);
        if (Mode == VisualMode.Delimiter)
        {
            b.AddContent(103, string.Join(", ", items.Select(Label)));
            return;
        }
        foreach (var chip in items)
        {
            b.OpenElement(104, "span");
            b.AddAttribute(105, "class", "e-chips");
            b.AddContent(106, Label(chip));
            if (Enabled)
            {
                b.OpenElement(107, "span");
                b.AddAttribute(108, "class", "e-chips-close");
                b.AddAttribute(109, "role", "button");
                b.AddAttribute(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetAsync(Chosen.Where(v => !Same(v, chip.Value)).ToList())));
                b.AddEventStopPropagationAttribute(111, "onclick", true);
                b.AddContent(112, "×");
                b.CloseElement();
            }
            b.CloseElement();
        }
    }
}
