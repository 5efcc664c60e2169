/*
 * Turns Google Calendar events into a newest-first stream of activities for a ManicTime timeline,
 * one day at a time, across a range of day numbers. Each day's time window comes from the global
 * day-start shift setting. The events for each day come from the shared importer.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using System;
using System.Collections.Generic;
using System.Linq;
using Timeline = Finkit.ManicTime.Plugins.Timelines.Timeline;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>
    /// Used where activities are searched or listed rather than drawn on a day view, and works from
    /// whole dates instead of explicit times.
    /// </summary>
    public class GoogleCalendarActivityFetcher : IActivityFetcher
    {
        private readonly Finkit.ManicTime.Plugins.ITimelineEntityFactory _timelineEntityFactory;

        private readonly GoogleCalendarImporter _googleCalendarImporter;

        private readonly GlobalAppSettings _globalAppSettings;

        public GoogleCalendarActivityFetcher(Finkit.ManicTime.Plugins.ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter, GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _googleCalendarImporter = googleCalendarImporter;
            _globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, bool matchAdditionalData)
        {
            var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
            // Walks backwards from endDate, so startDate 10 and endDate 12 fetches days 12, 11,
            // then 10, and nothing at all if startDate is greater than endDate.
            for (int date = endDate; date >= startDate; date--)
            {
                // Each day runs from its shifted start to the next day's shifted start. The
                // factory lambdas let the importer build groups and activities bound to this
                // timeline. The cast throws for any timeline that is not a GoogleCalendarTimeline.
                Activity[] events = _googleCalendarImporter.GetEvents(((GoogleCalendarTimeline)timeline).TimelineKey, () => _timelineEntityFactory.Create<Finkit.ManicTime.Plugins.Groups.Group>(timeline), () => _timelineEntityFactory.Create<Activity>(timeline), ((GoogleCalendarTimeline)timeline).CalendarsToShow, WindowsDayStartShiftHelper.AsStartDateTime(date, (TimeSpan)dayStartShift), WindowsDayStartShiftHelper.AsStartDateTime(date + 1, (TimeSpan)dayStartShift));
                // Sorting each day by end time, latest first, keeps the whole sequence
                // newest-first across day boundaries.
                foreach (Activity item in events.OrderByDescending((Activity a) => a.EndTime))
                {
                    // Because this is an iterator, the importer is only called for a day when the
                    // consumer pulls past the previous day's events.
                    yield return item;
                }
            }
        }
    }
}
