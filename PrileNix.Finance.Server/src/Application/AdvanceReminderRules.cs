/*
 * Classifies a day for an advance-invoice reminder. It returns Overdue after the deadline and Due
 * inside the reminder window. It can also return MonthEnd on the last working day of the receipt
 * month.
 */
using PrileNix.Contracts.Server;
using PrileNix.Sales.Contracts;

namespace PrileNix.Finance.Server.Application;

public static class AdvanceReminderRules
{
    public static AdvanceReminder For(DateOnly receivedOn, DateOnly today, int remindDays, IBusinessCalendar calendar)
    {
        if (!calendar.IsWorkingDay(today)) return AdvanceReminder.None;
        var deadline = AdvanceRules.Deadline(receivedOn);
        if (today > deadline) return AdvanceReminder.Overdue;
        // A negative remindDays is clamped to zero. The working day on or before the deadline is
        // always Due, even when the deadline is not a working day.
        if (today >= calendar.AddWorkingDays(deadline, -Math.Max(0, remindDays)) || today == calendar.WorkingDayOnOrBefore(deadline)) return AdvanceReminder.Due;
        return today == calendar.LastWorkingDayOfMonth(receivedOn) ? AdvanceReminder.MonthEnd : AdvanceReminder.None;
    }
}
