using Finkit.ManicTime.Shared.DayStartShifting;

namespace ExchangeCalendarExtensions;

public static class DateTimeExtensions
{
    /// <summary>
    /// For the window that begins at from (a day's start, shifted by dayStartShift), the start of that
    /// day's all-day events: the day's midnight.
    /// </summary>
    public static DateTime GetShiftedTime(this DateTime from, TimeSpan dayStartShift) => from.AsStartDate(dayStartShift);
}
