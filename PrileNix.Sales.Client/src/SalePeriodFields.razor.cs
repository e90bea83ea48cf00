using Microsoft.AspNetCore.Components;
using PrileNix.Contracts.Client;

namespace PrileNix.Sales.Client;

/// <summary>"For a period" toggle with a "from" date and a "to" date box defaulting to the last day of the from month.</summary>
public partial class SalePeriodFields : PluginComponentBase
{
    private bool _on;

    /// <summary>Sale day: the toggle starts the period on the first of its month; "previous month" picks the month before it.</summary>
    [Parameter] public DateOnly SaleDay { get; set; } = DateOnly.FromDateTime(DateTime.Today);

    /// <summary>Start of the period (null when the toggle is off).</summary>
    [Parameter] public DateOnly? From { get; set; }

    /// <inheritdoc cref="From" />
    [Parameter] public EventCallback<DateOnly?> FromChanged { get; set; }

    /// <summary>End of the period (null = last day of the from month).</summary>
    [Parameter] public DateOnly? To { get; set; }

    /// <inheritdoc cref="To" />
    [Parameter] public EventCallback<DateOnly?> ToChanged { get; set; }

    private async Task ToggleAsync(bool on)
    {
        _on = on;
        // Turning on starts at the first of the sale-day month with no "to", which means the
        // month's last day. Turning off clears both dates.
        await SetAsync(on ? new DateOnly(SaleDay.Year, SaleDay.Month, 1) : null, null);
    }

    private Task PreviousMonthAsync()
    {
        // Day 1 before AddMonths keeps the range whole: a sale day in March gives 1 to 28
        // February, or 29 in a leap year. January wraps to the previous December.
        var start = new DateOnly(SaleDay.Year, SaleDay.Month, 1).AddMonths(-1);
        return SetAsync(start, start.AddMonths(1).AddDays(-1));
    }

    private Task SetFromAsync(DateOnly? value) => SetAsync(value, To);

    private Task SetToAsync(DateOnly? value) => SetAsync(From, value);

    /// <summary>
    /// Fields are set before the callbacks, so the new values render even when the parent does not
    /// bind them back.
    /// </summary>
    private async Task SetAsync(DateOnly? from, DateOnly? to)
    {
        From = from;
        To = to;
        await FromChanged.InvokeAsync(from);
        await ToChanged.InvokeAsync(to);
    }
}
