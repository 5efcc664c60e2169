// Stand-in for the host's common services and helpers: translation (it returns the key), help topics,
// the clock, colours, dates and the day-start shift, JSON settings and background work.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Newtonsoft.Json;

namespace Finkit.ManicTime.Common
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    public class Translator : ITranslator
    {
        public string GetTranslation(string key) => key;
    }

    public static class WebTopics
    {
        /// <summary>The name the host's company's hosted addresses use.</summary>
        public const string CompanyName = "company";

        public const string HelpAddExchangeTimeline = "help/add-exchange-timeline";

        public const string HelpAddGoogleTimeline = "help/add-google-timeline";
    }

    public static class Clock
    {
        public static DateTime Now() => DateTime.Now;
    }

    public static class DateTimeHelper
    {
        /// <summary>The day of a time that is not shifted by the day start, such as an all-day event's start.</summary>
        public static DateTime FromUnshiftedDateTime(DateTime time) => time.Date;
    }

    /// <summary>Timeline dates are day numbers (DateOnly.DayNumber); a day begins at its date plus the day-start shift.</summary>
    public static class WindowsDayStartShiftHelper
    {
        public static DateTime AsStartDateTime(int timelineDate, TimeSpan dayStartShift) =>
            DateOnly.FromDayNumber(timelineDate).ToDateTime(TimeOnly.MinValue, DateTimeKind.Local) + dayStartShift;
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    /// <summary>A host service the calendar plug-ins receive and do not call.</summary>
    public interface IPE
    {
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    public class Translation
    {
        public static Translation Current { get; } = new Translation();

        public string this[string key] => key;
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    public static class DayStartShiftAppSettingsExtensions
    {
        /// <summary>The setting DayStartShift: how long after midnight a day begins.</summary>
        public static TimeSpan GetDayStartShift(this IGlobalAppSettingsSnapshot settings) => settings.Get<TimeSpan?>("DayStartShift") ?? TimeSpan.Zero;

        /// <summary>The date of the day, shifted by dayStartShift, that the time falls in.</summary>
        public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift) => (time - dayStartShift).Date;
    }
}

namespace Finkit.ManicTime.Shared.Time
{
    public static class DateTimeUtil
    {
        /// <summary>The timeline date (day number) of a UTC time, in local time.</summary>
        public static int UtcToTimelineDate(DateTime utcTime) => DateOnly.FromDateTime(utcTime.ToLocalTime()).DayNumber;
    }
}

namespace Finkit.ManicTime.Shared.Json
{
    public static class JsonSettings
    {
        public static JsonSerializerSettings Default { get; } = new JsonSerializerSettings
        {
            MissingMemberHandling = MissingMemberHandling.Ignore,
            NullValueHandling = NullValueHandling.Ignore
        };
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ColorHelper
    {
        /// <summary>An opaque ARGB colour.</summary>
        public static int RgbValuesToColor(int red, int green, int blue) => unchecked((int)0xFF000000) | red << 16 | green << 8 | blue;
    }

    public static class ColorStringExtensions
    {
        /// <summary>The opaque colour of "#rrggbb".</summary>
        public static int ToRgb(this string color) => unchecked((int)0xFF000000) | ToArgb(color);

        /// <summary>The colour of "#aarrggbb" or "#rrggbb".</summary>
        public static int ToArgb(this string color) => int.Parse(color.TrimStart('#'), NumberStyles.HexNumber);
    }

    public static class RandomColorGenerator
    {
        /// <summary>A colour that the text always gives.</summary>
        public static int GetRandomColor(string text)
        {
            var hash = 17;
            foreach (var c in text)
                hash = unchecked(hash * 31 + c);
            var random = new Random(hash);
            return ColorHelper.RgbValuesToColor(random.Next(64, 224), random.Next(64, 224), random.Next(64, 224));
        }
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(DateTimeOffset time) => time.ToString("o", CultureInfo.InvariantCulture);
    }

    public static class EachExtensions
    {
        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }

    public static class ThreadHelper
    {
        /// <summary>Runs the work on a pool thread; what it throws is logged.</summary>
        public static void QueueUserWorkItem(Action work) => ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                work();
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
        });
    }
}
