/*
 * Loads Google Calendar events for the day view on a background work item and reports back through
 * a callback rather than a return value. Each timeline in the request is loaded separately, and
 * the callback fires once for it with a one-entry dictionary. A failure for one timeline reports a
 * null result with its exception, and the loop moves on to the rest. Only a failure outside the
 * per-timeline handling reports every timeline as null at once.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;

        private readonly GoogleCalendarImporter _googleCalendarImporter;

        public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _googleCalendarImporter = googleCalendarImporter;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // BeginLoad returns before any loading happens, so callers must expect onLoadComplete
            // on another thread, possibly several times.
            ThreadHelper.QueueUserWorkItem(delegate
            {
                try
                {
                    foreach (Timeline key in timelinesWithTimestamps.Keys)
                    {
                        try
                        {
                            // The result has an empty folder list and a null third argument, so
                            // only the activities and groups made by the importer are shown.
                            onLoadComplete(new Timeline[1] { key }.ToDictionary((Timeline a) => a, (Timeline a) => new DayViewLoadResult(_googleCalendarImporter.GetEvents(((GoogleCalendarTimeline)key).TimelineKey, () => _timelineEntityFactory.Create<Finkit.ManicTime.Plugins.Groups.Group>(key), () => _timelineEntityFactory.Create<Finkit.ManicTime.Plugins.Activities.Activity>(key), ((GoogleCalendarTimeline)key).CalendarsToShow, fromLocalTime, toLocalTime), new Finkit.ManicTime.Plugins.Folders.Folder[0], null)), null);
                        }
                        catch (Exception ex)
                        {
                            onLoadComplete(new Timeline[1] { key }.ToDictionary((Timeline a) => a, (Timeline a) => (DayViewLoadResult)null), ex);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // This path covers errors while walking the key collection itself and hands
                    // every requested timeline a null result with the shared exception.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary((Timeline a) => a, (Timeline a) => (DayViewLoadResult)null), exception);
                }
            });
        }
    }
}
