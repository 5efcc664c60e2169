using System;
using System.Collections.Generic;
using System.Linq;

using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// The outlook calendar activity fetcher
    /// </summary>
    public class OutlookCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GlobalAppSettings globalAppSettings;

        /// <summary>
        /// Creates an instance of <see cref="OutlookCalendarActivityFetcher" />
        /// </summary>
        /// <param name="timelineEntityFactory">Creates Timeline entities</param>
        /// <param name="globalAppSettings">The Global App Settings</param>
        public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory,
            GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// Enumerates outlook clendar activities
        /// </summary>
        /// <param name="timeline">Timeline to fetch activities from</param>
        /// <param name="endDate">End Date</param>
        /// <param name="startDate">Start Date</param>
        /// <param name="query">Query</param>
        /// <param name="matchAdditionalData">Should activities be matched by additional data</param>
        /// <remarks>For token definition check token definition in <see cref="IActivityFetcher.Enumerate" /></remarks>
        /// <returns>Outlook calendar activities within date range</returns>
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query,
            bool matchAdditionalData)
        {
            // Throws InvalidCastException if the timeline is not an OutlookCalendarTimeline;
            // nothing runs until the caller starts enumerating, because this is an iterator.
            var timelineConverted = (OutlookCalendarTimeline)timeline;

            // The shift is read once per enumeration, so a settings change during a long
            // enumeration does not affect the days still to come.
            var dayStartShift = this.globalAppSettings.GetSnapshot().GetDayStartShift();

            // Walks from the latest day back to the earliest; if startDate is greater than
            // endDate, nothing is yielded.
            while (endDate >= startDate)
            {
                // Each call covers one shifted day, from the start of endDate to the start of
                // endDate + 1, so with a 4-hour shift day N spans 04:00 on N to 04:00 on N + 1.
                var activities = OutlookCalendarImporter.GetEvents(timelineConverted.OutlookCalendars,
                    timelineConverted.UseCategories,
                    () => this.timelineEntityFactory.Create<Finkit.ManicTime.Plugins.Groups.Group>(timelineConverted),
                    () => this.timelineEntityFactory.Create<Activity>(timelineConverted),
                    Finkit.ManicTime.Common.WindowsDayStartShiftHelper.
                        AsStartDateTime(endDate, (TimeSpan)dayStartShift),
                    Finkit.ManicTime.Common.WindowsDayStartShiftHelper.
                        AsStartDateTime(endDate + 1, (TimeSpan)dayStartShift), (TimeSpan)dayStartShift);

                // Within a day, the latest-ending events come first, which keeps the whole
                // sequence newest first.
                foreach (var activity in activities.OrderByDescending(a => a.EndTime))
                {
                    yield return activity;
                }

                // Moving to the previous day only after its events are yielded lets a caller that
                // stops early avoid fetching older days.
                endDate--;
            }
        }
    }
}
