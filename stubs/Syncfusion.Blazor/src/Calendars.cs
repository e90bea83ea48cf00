// Stand-in for Syncfusion.Blazor (Syncfusion.Blazor.Calendars): date, date-time and time pickers as
// the browser's own date/month/datetime-local/time inputs.
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Syncfusion.Blazor.Calendars;

/// <summary>Calendar depth; Year picks a month.</summary>
public enum CalendarView { Month, Year }

/// <summary>Shared part of the pickers: the value travels as the input's ISO text.</summary>
public abstract class StandInDateInput<TValue> : StandInInputBase<TValue>
{
    protected abstract string InputType { get; }
    protected abstract string Pattern { get; }
    protected virtual string? MinText => null;
    protected virtual string? MaxText => null;
    protected virtual int? StepSeconds => null;

    private string ToText(TValue value) => (object?)value switch
    {
        DateOnly d => d.ToString(Pattern, CultureInfo.InvariantCulture),
        DateTime d => d.ToString(Pattern, CultureInfo.InvariantCulture),
        DateTimeOffset d => d.ToString(Pattern, CultureInfo.InvariantCulture),
        TimeOnly t => t.ToString(Pattern, CultureInfo.InvariantCulture),
        _ => "",
    };

    private async Task ChangeAsync(string? text)
    {
        var target = Nullable.GetUnderlyingType(typeof(TValue)) ?? typeof(TValue);
        if (string.IsNullOrEmpty(text))
        {
            if (default(TValue) is null) await SetValueAsync(default!);
            return;
        }
        var pattern = text.Length == 7 ? "yyyy-MM" : text.Length > 16 && Pattern.EndsWith("mm") ? Pattern + ":ss" : Pattern;
        object value;
        if (target == typeof(TimeOnly)) value = TimeOnly.ParseExact(text[..5], "HH:mm", CultureInfo.InvariantCulture);
        else
        {
            var moment = DateTime.ParseExact(text, pattern, CultureInfo.InvariantCulture);
            value = target == typeof(DateOnly) ? DateOnly.FromDateTime(moment)
                : target == typeof(DateTimeOffset) ? new DateTimeOffset(moment)
                : (object)moment;
        }
        await SetValueAsync((TValue)value);
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        OpenWrapper(b, "e-date-wrapper", splat: false);
        b.OpenElement(10, "input");
        b.AddAttribute(11, "type", InputType);
        b.AddAttribute(12, "class", "e-control e-datepicker e-input");
        b.AddAttribute(13, "value", ToText(Value));
        b.AddAttribute(14, "min", MinText);
        b.AddAttribute(15, "max", MaxText);
        b.AddAttribute(16, "step", StepSeconds);
        b.AddAttribute(17, "placeholder", InnerPlaceholder);
        b.AddAttribute(18, "title", InnerPlaceholder);
        b.AddAttribute(19, "disabled", !Enabled);
        Splat(b, 20);
        b.AddAttribute(21, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ChangeAsync(e.Value as string)));
        b.CloseElement();
        b.CloseElement();
    }
}

public class SfDatePicker<TValue> : StandInDateInput<TValue>
{
    [Parameter] public DateTime Min { get; set; } = new(1900, 1, 1);
    [Parameter] public DateTime Max { get; set; } = new(2099, 12, 31);
    /// <summary>
    /// Format and Start are accepted but not used. The browser's date or month input shows the
    /// value in its own locale format and opens on its own view. Syncfusion instead formats the
    /// text with Format and opens its calendar at Start.
    /// </summary>
    [Parameter] public string? Format { get; set; }
    [Parameter] public CalendarView Start { get; set; }
    [Parameter] public CalendarView Depth { get; set; }

    private bool Months => Depth == CalendarView.Year;
    protected override string InputType => Months ? "month" : "date";
    protected override string Pattern => Months ? "yyyy-MM" : "yyyy-MM-dd";
    protected override string? MinText => Min.ToString(Pattern, CultureInfo.InvariantCulture);
    protected override string? MaxText => Max.ToString(Pattern, CultureInfo.InvariantCulture);
}

public class SfDateTimePicker<TValue> : StandInDateInput<TValue>
{
    /// <summary>Minutes between the offered times.</summary>
    [Parameter] public int Step { get; set; } = 30;

    protected override string InputType => "datetime-local";
    protected override string Pattern => "yyyy-MM-ddTHH:mm";
    /// <summary>
    /// Syncfusion uses Step as the interval of its popup time list. Here it becomes the HTML step
    /// attribute in seconds, so 30 gives 1800, which the browser applies to stepping and to the
    /// input's validity.
    /// </summary>
    protected override int? StepSeconds => Step * 60;
}

public class SfTimePicker<TValue> : StandInDateInput<TValue>
{
    /// <summary>
    /// As in the date picker, this Format is not used, unlike in Syncfusion.
    /// </summary>
    [Parameter] public string? Format { get; set; }
    /// <summary>Minutes between the offered times.</summary>
    [Parameter] public int Step { get; set; } = 30;

    protected override string InputType => "time";
    protected override string Pattern => "HH:mm";
    protected override int? StepSeconds => Step * 60;
}
