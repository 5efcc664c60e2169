/*
 * Loads Office 365 calendar activities for the day view on a worker thread, one timeline after
 * another, and reports them through the onLoadComplete callback. Each timeline gets its Settings
 * and entity factories the same way the activity fetcher builds them. The callback is called once:
 * with every result, or with the error from the first failing timeline.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Finkit.ManicTime.Client.Views.DayView;
    using Finkit.ManicTime.Plugins;
    using Finkit.ManicTime.Plugins.Activities;
    using Finkit.ManicTime.Plugins.Folders;
    using Finkit.ManicTime.Plugins.Groups;
    using Finkit.ManicTime.Plugins.Timelines;
    using Finkit.ManicTime.Shared.AppSettings;
    using Finkit.ManicTime.Common.Servers.Repositories;
    using Finkit.ManicTime.Shared.Helpers;
    using Finkit.ManicTime.Shared.Time;

    public class ExchangeCalendarDayViewLoader : IDayViewLoader
    {
        readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalenderService;
        private readonly IPE _iIpe;
        private readonly GlobalAppSettings _globalAppSettings;

        public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalenderService, IPE iIpe, GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _credentials = credentials;
            _office365CalenderService = office365CalenderService;
            _iIpe = iIpe;
            _globalAppSettings = globalAppSettings;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // BeginLoad returns at once, and onLoadComplete runs on the worker thread rather than
            // on the caller's thread.
            ThreadHelper.QueueUserWorkItem(() =>
            {
                var resultDict = new Dictionary<Timeline, DayViewLoadResult>();

                try
                {
                    foreach (var timelinesWithTimestamp in timelinesWithTimestamps)
                    {
                        var timeline = timelinesWithTimestamp.Key;
                        Settings settings = new Settings(timeline);
                        // ToArray runs any deferred enumeration here, inside the try, so fetch
                        // errors are caught below instead of surfacing later when the day view
                        // reads the result. Both bounds go through DateTimeUtil.UtcToTimelineDate
                        // to get the int dates the service takes.
                        var activities = _office365CalenderService.Office365CalendarEnumerate(timeline, DateTimeUtil.UtcToTimelineDate(fromLocalTime), DateTimeUtil.UtcToTimelineDate(toLocalTime), "", settings, () => _timelineEntityFactory.Create<Group>(timeline), () => _timelineEntityFactory.Create<Activity>(timeline), _globalAppSettings).ToArray();
                        // The indexer keeps one result per timeline, and each result has an empty
                        // folder list.
                        resultDict[timeline] = new DayViewLoadResult(activities, new Folder[0], null);
                    }
                }
                catch (Exception e)
                {
                    // A failure is reported for every timeline with no result, as the other
                    // calendar loaders report theirs.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(t => t, t => (DayViewLoadResult)null), e);
                    // Results already gathered for earlier timelines are dropped, and the return
                    // stops the success callback below from also running.
                    return;
                }

                // Every timeline loaded, so the error argument is null.
                onLoadComplete(resultDict, null);
            });
        }
    }
}
