/*
 * Loads Outlook calendar events for a day-view time range on a queued background work item and
 * reports them through the supplied callback. Each timeline in the dictionary is loaded and
 * reported separately, so the callback can run several times for one call. Failures are logged and
 * passed to the callback with a default result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// Day View loader <see cref="IDayViewLoader"/> for the Outlook calendar Timeline 
    /// </summary>
    public class OutlookCalendarDayViewLoader : IDayViewLoader
    {
        /// <summary>
        /// Used inside the importer's factory delegates to create groups and activities bound to
        /// the timeline being loaded.
        /// </summary>
        private readonly Finkit.ManicTime.Plugins.ITimelineEntityFactory timelineEntityFactory;
        private readonly GlobalAppSettings globalAppSettings;

        /// <summary>
        /// Creates a new instance of the <see cref="OutlookCalendarDayViewLoader"/>
        /// </summary>
        /// <param name="timelineEntityFactory">Creates Timeline entities</param>
        /// <param name="globalAppSettings">The Global App Settings</param>
        public OutlookCalendarDayViewLoader(Finkit.ManicTime.Plugins.ITimelineEntityFactory timelineEntityFactory,
            GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings = globalAppSettings;
        }

        /// <inheritdoc cref="IDayViewLoader.BeginLoad"/>
        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime,
            DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // Bundles the arguments so the work-item delegate can read them from the worker
            // thread.
            var threadArgument = new
            {
                timelines = timelinesWithTimestamps,
                onComplete = onLoadComplete,
                fromDate = fromLocalTime,
                toDate = toLocalTime
            };

            // Should not be too heavy on the client UI.
            ThreadHelper.QueueUserWorkItem(delegate
            {
                // Covers failures outside the per-timeline handling, such as enumerating the keys.
                try
                {
                    // Each timeline gets its own callback with a single-entry dictionary.
                    foreach (var timeline in threadArgument.timelines.Keys)
                    {
                        // A failure here is reported for this timeline only, and the loop goes on
                        // to the rest.
                        try
                        {
                            // Throws if the timeline is not an OutlookCalendarTimeline, which is
                            // caught below and reported for this timeline.
                            OutlookCalendarTimeline timelineLocal = (OutlookCalendarTimeline)timeline;

                            // Get the activities
                            var dayStartShift = this.globalAppSettings.GetSnapshot().GetDayStartShift();
                            // The day start shift is read from a fresh settings snapshot for each
                            // timeline, and the requested range is passed unchanged.
                            var activities =
                                OutlookCalendarImporter.GetEvents(timelineLocal.OutlookCalendars,
                                            timelineLocal.UseCategories,
                                            () => this.timelineEntityFactory.Create<Finkit.ManicTime.Plugins.Groups.Group>(timelineLocal),
                                            () => this.timelineEntityFactory.Create<Finkit.ManicTime.Plugins.Activities.Activity>(timelineLocal),
                                            threadArgument.fromDate,
                                            threadArgument.toDate,
                                            (TimeSpan)dayStartShift);

                            // Return the activities
                            threadArgument.onComplete(new[] { timeline }.ToDictionary(t => t, t => new DayViewLoadResult(
                                activities,
                                Array.Empty<Finkit.ManicTime.Plugins.Folders.Folder>(),
                                null)),
                                null);
                        }
                        catch (Exception ex)
                        {
                            ApplicationLog.WriteError(ex);
                            // Reports a default result plus the exception, so the caller must
                            // check the exception before using the result.
                            threadArgument.onComplete(new[] { timeline }.ToDictionary(t => t, t => default(DayViewLoadResult)), ex);
                        }
                    }

                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                    // Uses the whole key set, so timelines already reported by the loop can be
                    // reported again as failed.
                    threadArgument.onComplete(threadArgument.timelines.Keys.ToDictionary(t => t, t => default(DayViewLoadResult)), ex);
                }
            });
        }
    }
}
