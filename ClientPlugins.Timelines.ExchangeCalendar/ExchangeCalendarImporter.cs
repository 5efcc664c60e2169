/*
 * Turns calendar items for a time window into activities that all share one new group, reading
 * either an Exchange account or an Office 365 token from the timeline. GetEvents chooses the
 * source: stored username and password settings win, with the password decrypted through the
 * supplied delegate; otherwise a non-null AccessToken sends the request to
 * Office365CalendarService; with neither it throws. Both sources are queried one day wider on each
 * side, and the matching PerformConversionToEvents overload trims the result back to from..to.
 * All-day items survive only when they start exactly at the shifted window start, and then cover
 * the whole window as inactive activities.
 */
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Exchange365WS;
using ExchangeCalendarExtensions;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class ExchangeCalendarImporter
    {
        /// <summary>
        /// Credentials are checked before the token, so a timeline holding both uses the Exchange
        /// credential path.
        /// </summary>
        public static Activity[] GetEvents(ExchangeCalendarTimeline timeline, Func<Group> getNewGroup,
            Func<Activity> getNewActivity, DateTime from, DateTime to, 
            Office365CalendarService office365CalenderService, Func<string, string> decryptPassword, TimeSpan dayStartShift)
        {
            // Both settings must exist; their values are cast to string, so a stored value of
            // another type throws InvalidCastException.
            if (timeline.Properties.TryGetValue(AppSettings.Default.Office365UsernameSetting, out var email) 
                && timeline.Properties.TryGetValue(AppSettings.Default.Office365PasswordSetting, out var password))
            {
                // The fetch is padded by a day each way, so a window covering day D requests D-1
                // through D+2; anything outside from..to is dropped during conversion.
                var events = ExchangeCalendarService.GetCalendarItems((string)email, decryptPassword((string)password),
                    from.AddDays(-1), to.AddDays(1));
                return PerformConversionToEvents(getNewActivity, getNewGroup, events.ToArray(), from, to, dayStartShift);
            }
            if (timeline.AccessToken != null)
            {
                // Blocks on the async fetch with .Result, so a failed task surfaces here as an
                // AggregateException.
                var office365CalendarItems = office365CalenderService.GetCalendarItems(
                    from.AddDays(-1), to.AddDays(1), timeline).Result;
                return PerformConversionToEvents(getNewActivity, getNewGroup, office365CalendarItems, from, to, dayStartShift);
            }

            // Reached when the two credential settings are not both present and there is no access
            // token.
            throw new Exception("Invalid configuration");
        }

        /// <summary>
        /// Token-path conversion; the fetched items are filtered, named and clipped one by one, in
        /// the order received.
        /// </summary>
        private static Activity[] PerformConversionToEvents(Func<Activity> getNewActivity, Func<Group> getNewGroup, 
            Office365CalendarItem[] events, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            var activities = new List<Activity>();
            // One group is created per call and assigned to every returned activity, with empty
            // name, key and source id and a fixed blue colour (RGB 30, 136, 229).
            var group = getNewGroup();
            group.DisplayName = "";
            group.SourceId = "";
            group.DisplayKey = group.DisplayName;
            group.Color = ColorHelper.RgbValuesToColor(30, 136, 229);
            for (var i = 0; i < events.Length; i++)
            {
                var exchangeCalendarDayItem = events[i];
                if (exchangeCalendarDayItem.isAllDay)
                {
                    // An all-day item is kept only if its start equals the window start after the
                    // day-start shift; the comparison is exact and uses start.dateTime as
                    // received, without local conversion.
                    if (from.GetShiftedTime(dayStartShift) != exchangeCalendarDayItem.start.dateTime)
                    {
                        continue;
                    }
                }
                var startTimeLocal = exchangeCalendarDayItem.start.dateTime;
                var endTimeLocal = exchangeCalendarDayItem.end.dateTime;
                // ToLocalTime converts UTC or unspecified-kind values to local time and leaves
                // local-kind values unchanged; the overlap test and clipping below compare these
                // against from and to.
                var startTimeAdjusted = startTimeLocal.ToLocalTime();
                var endTimeAdjusted = endTimeLocal.ToLocalTime();

                if (!exchangeCalendarDayItem.isAllDay)
                {
                    // Overlap test with inclusive edges: an event starting exactly at to passes,
                    // and clipping then gives it zero length (start = end = to).
                    if (startTimeAdjusted > to)
                    {
                        continue;
                    }
                    if (endTimeAdjusted < from)
                    {
                        continue;
                    }
                }
                var activity = getNewActivity();
                activity.SourceId = exchangeCalendarDayItem.id;
                // Builds "subject @ location [categories]", dropping each suffix when empty; e.g.
                // subject Standup, location Room 4 and categories Blue, Work give "Standup @ Room
                // 4 [Blue, Work]".
                activity.DisplayName = exchangeCalendarDayItem.subject + (!string.IsNullOrEmpty(exchangeCalendarDayItem.location.displayName) 
                    ? " @ " + exchangeCalendarDayItem.location.displayName : "") +
                                       (exchangeCalendarDayItem.categories != null && exchangeCalendarDayItem.categories.Count > 0
                                           ? " [" + string.Join(", ", exchangeCalendarDayItem.categories) + "]"
                                           : "");
                // The bare subject is kept separately from the decorated display name.
                activity.AdditionalData = exchangeCalendarDayItem.subject;
                if (exchangeCalendarDayItem.isAllDay)
                {
                    // All-day items span the full requested window and are marked inactive.
                    activity.StartTime = from;
                    activity.EndTime = to;
                    activity.IsActive = false;
                }
                else
                {
                    // Clips to the window: for a window of 09:00–17:00 and an event of 08:30–10:00
                    // the activity runs 09:00–10:00.
                    activity.StartTime = from > startTimeAdjusted ? from : startTimeAdjusted;
                    activity.EndTime = to < endTimeAdjusted ? to : endTimeAdjusted;
                }
                activity.Group = group;
                activities.Add(activity);
            }

            return activities.ToArray();
        }

        /// <summary>
        /// Converts credential-based items, keeping only timed events that overlap the window, as
        /// the token path does.
        /// </summary>
        private static Activity[] PerformConversionToEvents(Func<Activity> getNewActivity, Func<Group> getNewGroup, 
            CalendarItemType[] events, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            var activities = new List<Activity>();
            // Same shared group setup as the token overload, so every activity from this call
            // shares this one group.
            var group = getNewGroup();
            group.DisplayName = "";
            group.SourceId = "";
            group.DisplayKey = group.DisplayName;

            group.Color = ColorHelper.RgbValuesToColor(30, 136, 229);
            for (var i = 0; i < events.Length; i++)
            {
                var exchangeCalendarDayItem = events[i];
                if (exchangeCalendarDayItem.IsAllDayEvent)
                {
                    // Unlike the token overload, Start is converted to local time before the exact
                    // comparison with the shifted window start.
                    if (@from.GetShiftedTime(dayStartShift) != exchangeCalendarDayItem.Start.ToLocalTime())
                    {
                        continue;
                    }
                }
                else if (exchangeCalendarDayItem.Start.ToLocalTime() > to || exchangeCalendarDayItem.End.ToLocalTime() < from)
                {
                    // Timed items starting after to or ending before from are skipped; items
                    // touching an edge are kept.
                    continue;
                }

                var activity = getNewActivity();
                // The Exchange item id becomes the activity's source id.
                activity.SourceId = exchangeCalendarDayItem.ItemId.Id;
                activity.DisplayName = exchangeCalendarDayItem.Subject
                                       + (!string.IsNullOrEmpty(exchangeCalendarDayItem.Location) ? " @ " + exchangeCalendarDayItem.Location : "")
                                       + (exchangeCalendarDayItem.Categories != null && exchangeCalendarDayItem.Categories.Length > 0
                                           ? " [" + string.Join(", ", exchangeCalendarDayItem.Categories) + "]"
                                           : "");
                activity.AdditionalData = exchangeCalendarDayItem.Subject;
                if (exchangeCalendarDayItem.IsAllDayEvent)
                {
                    activity.StartTime = from;
                    activity.EndTime = to;
                    activity.IsActive = false;
                }
                else
                {
                    // Same clipping to from..to as the token overload, applied to the
                    // local-converted Start and End.
                    activity.StartTime = (from > exchangeCalendarDayItem.Start.ToLocalTime()
                        ? from
                        : exchangeCalendarDayItem.Start.ToLocalTime());
                    activity.EndTime = (to < exchangeCalendarDayItem.End.ToLocalTime()
                        ? to
                        : exchangeCalendarDayItem.End.ToLocalTime());
                }

                activity.Group = group;
                activities.Add(activity);
            }

            return activities.ToArray();
        }
    }
}
