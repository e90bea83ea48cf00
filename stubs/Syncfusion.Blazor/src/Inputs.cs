// Stand-in for Syncfusion.Blazor (Syncfusion.Blazor.Inputs): text box, text area, numeric box and the
// shared base of every value-bound input (Value / ValueChanged / ValueExpression, as @bind-Value needs).
using System.Globalization;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Inputs;

namespace Syncfusion.Blazor
{
    /// <summary>Stand-in base of the value inputs: binding, edit-context notification, label and width.</summary>
    public abstract class StandInInputBase<TValue> : SfBase
    {
        [Parameter] public TValue Value { get; set; } = default!;
        [Parameter] public EventCallback<TValue> ValueChanged { get; set; }
        [Parameter] public Expression<Func<TValue>>? ValueExpression { get; set; }
        [Parameter] public bool Enabled { get; set; } = true;
        [Parameter] public string? Placeholder { get; set; }
        [Parameter] public string? Width { get; set; }
        [Parameter] public FloatLabelType FloatLabelType { get; set; }
        [Parameter] public bool ShowClearButton { get; set; }
        [CascadingParameter] private EditContext? EditContext { get; set; }

        protected async Task SetValueAsync(TValue value)
        {
            Value = value;
            await ValueChanged.InvokeAsync(value);
            if (ValueExpression is not null) EditContext?.NotifyFieldChanged(FieldIdentifier.Create(ValueExpression));
        }

        /// <summary>Placeholder shown inside the box unless it floats above as a label.</summary>
        protected string? InnerPlaceholder => FloatLabelType == FloatLabelType.Never ? Placeholder : null;

        /// <summary>Opens the wrapper span (and the floating label); the caller closes it.</summary>
        protected void OpenWrapper(RenderTreeBuilder b, string kind, bool splat = true, string? style = null)
        {
            b.OpenElement(0, "span");
            b.AddAttribute(1, "class", Css("e-input-group e-control-wrapper", kind, FloatLabelType != FloatLabelType.Never ? "e-float-input" : null,
                Enabled ? null : "e-disabled", CssClass));
            b.AddAttribute(2, "style", Css(Width is null ? null : $"width:{Size(Width)};", style));
            if (splat) Splat(b, 3);
            if (FloatLabelType != FloatLabelType.Never && !string.IsNullOrEmpty(Placeholder))
            {
                b.OpenElement(4, "label");
                b.AddAttribute(5, "class", "e-float-text");
                b.AddContent(6, Placeholder);
                b.CloseElement();
            }
        }

        protected void ClearButton(RenderTreeBuilder b, int seq, Func<Task> clear)
        {
            if (!ShowClearButton || !Enabled) return;
            b.OpenElement(seq, "span");
            b.AddAttribute(seq + 1, "class", "e-clear-icon");
            b.AddAttribute(seq + 2, "role", "button");
            b.AddAttribute(seq + 3, "title", Caption("DropDowns_Clear"));
            b.AddAttribute(seq + 4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, clear));
            b.AddContent(seq + 5, "×");
            b.CloseElement();
        }
    }
}

namespace Syncfusion.Blazor.Inputs
{
    public enum FloatLabelType { Never, Always, Auto }
    public enum InputType { Text, Email, Password }
    public enum AutoComplete { On, Off }
    public enum Resize { Vertical }

    public class InputEventArgs { public string Value { get; set; } = ""; }
    public class ChangedEventArgs { public string Value { get; set; } = ""; }
    public class TextAreaInputEventArgs { public string Value { get; set; } = ""; }

    // No ValidationMessage<T> here: a second component of that name next to the forms' own makes every
    // .razor file importing both Microsoft.AspNetCore.Components.Forms and this namespace ambiguous (RZ9985).

    /// <summary>A text box (or a text area with Multiline). ValueChanged fires on commit, Input on each keystroke.</summary>
    public class SfTextBox : StandInInputBase<string>
    {
        [Parameter] public InputType Type { get; set; }
        [Parameter] public AutoComplete Autocomplete { get; set; }
        [Parameter] public bool Multiline { get; set; }
        [Parameter] public int? MaxLength { get; set; }
        [Parameter] public bool Readonly { get; set; }
        [Parameter] public string? ID { get; set; }
        [Parameter] public Dictionary<string, object>? HtmlAttributes { get; set; }
        [Parameter] public EventCallback<InputEventArgs> Input { get; set; }
        [Parameter] public EventCallback<ChangedEventArgs> ValueChange { get; set; }

        private ElementReference _element;

        public ValueTask FocusAsync() => _element.FocusAsync();

        private async Task CommitAsync(string value)
        {
            await SetValueAsync(value);
            await ValueChange.InvokeAsync(new ChangedEventArgs { Value = value });
        }

        private async Task ClearAsync()
        {
            await Input.InvokeAsync(new InputEventArgs { Value = "" });
            await CommitAsync("");
        }

        protected override void BuildRenderTree(RenderTreeBuilder b)
        {
            OpenWrapper(b, "e-textbox", splat: false);
            b.OpenElement(10, Multiline ? "textarea" : "input");
            b.AddAttribute(11, "class", "e-control e-textbox e-input");
            if (!Multiline) b.AddAttribute(12, "type", Type switch { InputType.Email => "email", InputType.Password => "password", _ => "text" });
            b.AddAttribute(13, "id", ID);
            b.AddAttribute(14, "value", Value);
            b.AddAttribute(15, "placeholder", InnerPlaceholder);
            b.AddAttribute(16, "disabled", !Enabled);
            b.AddAttribute(17, "readonly", Readonly);
            b.AddAttribute(18, "maxlength", MaxLength);
            b.AddAttribute(19, "autocomplete", Autocomplete == AutoComplete.Off ? "off" : null);
            b.AddMultipleAttributes(20, HtmlAttributes!);
            Splat(b, 21);
            b.AddAttribute(22, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Input.InvokeAsync(new InputEventArgs { Value = e.Value as string ?? "" })));
            b.AddAttribute(23, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => CommitAsync(e.Value as string ?? "")));
            b.AddElementReferenceCapture(24, e => _element = e);
            b.CloseElement();
            ClearButton(b, 30, ClearAsync);
            b.CloseElement();
        }
    }

    public class SfTextArea : StandInInputBase<string>
    {
        [Parameter] public int? MaxLength { get; set; }
        [Parameter] public int RowCount { get; set; } = 2;
        [Parameter] public Resize ResizeMode { get; set; }
        [Parameter] public EventCallback<TextAreaInputEventArgs> Input { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder b)
        {
            OpenWrapper(b, "e-textarea", splat: false);
            b.OpenElement(10, "textarea");
            b.AddAttribute(11, "class", "e-control e-textarea e-input");
            b.AddAttribute(12, "rows", RowCount);
            b.AddAttribute(13, "maxlength", MaxLength);
            // ResizeMode is ignored in this stub and the text area is always resizable vertically
            // only, unlike Syncfusion, which applies whichever ResizeMode is set.
            b.AddAttribute(14, "style", "resize:vertical");
            b.AddAttribute(15, "value", Value);
            b.AddAttribute(16, "placeholder", InnerPlaceholder);
            b.AddAttribute(17, "disabled", !Enabled);
            Splat(b, 18);
            b.AddAttribute(19, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Input.InvokeAsync(new TextAreaInputEventArgs { Value = e.Value as string ?? "" })));
            b.AddAttribute(20, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetValueAsync(e.Value as string ?? "")));
            b.CloseElement();
            b.CloseElement();
        }
    }

    /// <summary>A number box: shows the value in Format, reads what is typed in the current culture (both
    /// separators accepted), keeps it within Min/Max and rounds it to Decimals; spin buttons step by Step.</summary>
    public class SfNumericTextBox<TValue> : StandInInputBase<TValue>
    {
        [Parameter] public TValue Min { get; set; } = default!;
        [Parameter] public TValue Max { get; set; } = default!;
        [Parameter] public TValue Step { get; set; } = default!;
        [Parameter] public int? Decimals { get; set; }
        [Parameter] public string? Format { get; set; }
        [Parameter] public bool ShowSpinButton { get; set; } = true;
        /// <summary>
        /// ValidateDecimalOnType is accepted but never read in this stub, so typing is not limited
        /// to Decimals places (rounding happens only on commit), unlike Syncfusion, which blocks
        /// extra decimal digits while typing when it is true.
        /// </summary>
        [Parameter] public bool ValidateDecimalOnType { get; set; }

        private bool _hasMin, _hasMax, _hasStep;

        public override Task SetParametersAsync(ParameterView parameters)
        {
            _hasMin = parameters.TryGetValue<object>(nameof(Min), out var min) && min is not null;
            _hasMax = parameters.TryGetValue<object>(nameof(Max), out var max) && max is not null;
            _hasStep = parameters.TryGetValue<object>(nameof(Step), out var step) && step is not null;
            return base.SetParametersAsync(parameters);
        }

        private static decimal? Number(object? value) => value is null ? null : Convert.ToDecimal(value, CultureInfo.InvariantCulture);

        private static decimal? Parse(string? text)
        {
            var format = CultureInfo.CurrentCulture.NumberFormat;
            var s = new string((text ?? "").Where(c => !char.IsWhiteSpace(c) && c != '\u00A0' && c != '\u202F').ToArray());
            if (s.Length == 0) return null;
            if (format.NumberDecimalSeparator == ",") s = s.Replace('.', ',');
            else s = s.Replace(format.NumberGroupSeparator, "");
            return decimal.TryParse(s, NumberStyles.Number, CultureInfo.CurrentCulture, out var n) ? n : null;
        }

        private async Task CommitAsync(decimal? number)
        {
            if (number is { } n)
            {
                if (_hasMin && Number(Min) is { } low && n < low) n = low;
                if (_hasMax && Number(Max) is { } high && n > high) n = high;
                if (Decimals is { } places) n = Math.Round(n, places, MidpointRounding.AwayFromZero);
                number = n;
            }
            else if (Nullable.GetUnderlyingType(typeof(TValue)) is null)
                number = _hasMin ? Number(Min) ?? 0 : 0;
            if (Reflect.TryConvert<TValue>(number, out var value)) await SetValueAsync(value);
        }

        private Task SpinAsync(int direction) =>
            CommitAsync((Number(Value) ?? 0) + direction * (_hasStep ? Number(Step) ?? 1 : 1));

        protected override void BuildRenderTree(RenderTreeBuilder b)
        {
            OpenWrapper(b, "e-numeric", splat: false);
            b.OpenElement(10, "input");
            b.AddAttribute(11, "type", "text");
            b.AddAttribute(12, "inputmode", "decimal");
            b.AddAttribute(13, "class", "e-control e-numerictextbox e-input");
            b.AddAttribute(14, "value", Reflect.Display(Value, Format));
            b.AddAttribute(15, "placeholder", InnerPlaceholder);
            b.AddAttribute(16, "disabled", !Enabled);
            Splat(b, 17);
            // Only the change event is handled in this stub, so the Up and Down arrow keys do not
            // step the value, unlike Syncfusion, where they spin it by Step.
            b.AddAttribute(18, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => CommitAsync(Parse(e.Value as string))));
            b.CloseElement();
            if (ShowSpinButton && Enabled)
            {
                foreach (var (seq, direction, css, glyph) in new[] { (20, -1, "e-spin-down", "−"), (30, 1, "e-spin-up", "+") })
                {
                    b.OpenElement(seq, "span");
                    b.AddAttribute(seq + 1, "class", Css("e-input-group-icon", css));
                    b.AddAttribute(seq + 2, "role", "button");
                    b.AddAttribute(seq + 3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SpinAsync(direction)));
                    b.AddContent(seq + 4, glyph);
                    b.CloseElement();
                }
            }
            b.CloseElement();
        }
    }
}
