// Stand-in for Syncfusion.Blazor (Syncfusion.Blazor.Buttons): button, check box and radio button as
// plain HTML controls.
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Syncfusion.Blazor.Buttons;

/// <summary>The check box's ValueChange argument (Buttons only; the drop-downs have their own two-type one).</summary>
public class ChangeEventArgs<T>
{
    public T Checked { get; set; } = default!;
}

public class SfButton : SfBase
{
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public string? IconCss { get; set; }
    [Parameter] public bool IsPrimary { get; set; }
    [Parameter] public EventCallback<MouseEventArgs> OnClick { get; set; }

    private ElementReference _element;

    public ValueTask FocusAsync() => _element.FocusAsync();

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "button");
        b.AddAttribute(1, "type", "button");
        b.AddAttribute(2, "class", Css("e-control e-btn e-lib", IsPrimary ? "e-primary" : null, IconCss is not null && ChildContent is null ? "e-icon-btn" : null, CssClass));
        b.AddAttribute(3, "disabled", Disabled);
        b.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => OnClick.InvokeAsync(e)));
        Splat(b, 5);
        b.AddElementReferenceCapture(6, e => _element = e);
        if (IconCss is not null)
        {
            b.OpenElement(7, "span");
            b.AddAttribute(8, "class", Css("e-btn-icon", IconCss, ChildContent is null ? null : "e-icon-left"));
            b.CloseElement();
        }
        b.AddContent(9, ChildContent);
        b.CloseElement();
    }
}

/// <summary>A check box; bound either through Checked/CheckedChanged or Value/ValueChanged.</summary>
public class SfCheckBox<TChecked> : SfBase
{
    [Parameter] public TChecked Checked { get; set; } = default!;
    [Parameter] public EventCallback<TChecked> CheckedChanged { get; set; }
    [Parameter] public Expression<Func<TChecked>>? CheckedExpression { get; set; }
    [Parameter] public TChecked Value { get; set; } = default!;
    [Parameter] public EventCallback<TChecked> ValueChanged { get; set; }
    [Parameter] public Expression<Func<TChecked>>? ValueExpression { get; set; }
    [Parameter] public EventCallback<ChangeEventArgs<TChecked>> ValueChange { get; set; }
    [Parameter] public string? Label { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [CascadingParameter] private EditContext? EditContext { get; set; }

    private bool ByValue => ValueChanged.HasDelegate || ValueExpression is not null;
    private bool IsOn => (ByValue ? Value : Checked) is true;

    private async Task ToggleAsync(ChangeEventArgs e)
    {
        var on = e.Value is true || e.Value is string s && bool.TryParse(s, out var parsed) && parsed;
        var value = (TChecked)(object)on;
        if (ByValue) Value = value; else Checked = value;
        await CheckedChanged.InvokeAsync(value);
        await ValueChanged.InvokeAsync(value);
        await ValueChange.InvokeAsync(new ChangeEventArgs<TChecked> { Checked = value });
        if ((ByValue ? (LambdaExpression?)ValueExpression : CheckedExpression) is { } field && EditContext is not null)
            EditContext.NotifyFieldChanged(FieldIdentifier.Create((Expression<Func<TChecked>>)field));
        // A caller's own @onchange runs after the bound value moved.
        if (UnmatchedAttributes?.GetValueOrDefault("onchange") is EventCallback<ChangeEventArgs> onChange)
            await onChange.InvokeAsync(e);
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "label");
        b.AddAttribute(1, "class", Css("e-checkbox-wrapper e-wrapper", Disabled ? "e-checkbox-disabled" : null, CssClass));
        b.OpenElement(2, "input");
        b.AddAttribute(3, "type", "checkbox");
        b.AddAttribute(4, "class", "e-checkbox");
        b.AddAttribute(5, "checked", IsOn);
        b.AddAttribute(6, "disabled", Disabled);
        Splat(b, 7, "onchange");
        b.AddAttribute(8, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleAsync));
        b.CloseElement();
        if (!string.IsNullOrEmpty(Label))
        {
            b.OpenElement(9, "span");
            b.AddAttribute(10, "class", "e-label");
            b.AddContent(11, Label);
            b.CloseElement();
        }
        b.CloseElement();
    }
}

/// <summary>A radio button: checked while Checked equals its Value; choosing it sets Checked to Value.</summary>
public class SfRadioButton<TChecked> : SfBase
{
    [Parameter] public TChecked Checked { get; set; } = default!;
    [Parameter] public EventCallback<TChecked> CheckedChanged { get; set; }
    [Parameter] public Expression<Func<TChecked>>? CheckedExpression { get; set; }
    [Parameter] public string? Value { get; set; }
    [Parameter] public string? Name { get; set; }
    [Parameter] public string? Label { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [CascadingParameter] private EditContext? EditContext { get; set; }

    private async Task ChooseAsync()
    {
        if (!Reflect.TryConvert<TChecked>(Value, out var value)) return;
        Checked = value;
        await CheckedChanged.InvokeAsync(value);
        if (CheckedExpression is not null) EditContext?.NotifyFieldChanged(FieldIdentifier.Create(CheckedExpression));
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "label");
        b.AddAttribute(1, "class", Css("e-radio-wrapper e-wrapper", CssClass));
        b.OpenElement(2, "input");
        b.AddAttribute(3, "type", "radio");
        b.AddAttribute(4, "class", "e-radio");
        b.AddAttribute(5, "name", Name);
        b.AddAttribute(6, "value", Value);
        b.AddAttribute(7, "checked", Equals(Reflect.Display(Checked), Value ?? ""));
        b.AddAttribute(8, "disabled", Disabled);
        Splat(b, 9);
        b.AddAttribute(10, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChooseAsync));
        b.CloseElement();
        b.OpenElement(11, "span");
        b.AddAttribute(12, "class", "e-label");
        b.AddContent(13, Label);
        b.CloseElement();
        b.CloseElement();
    }
}
