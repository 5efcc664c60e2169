/*
 * Supplies the activities of an Office 365 calendar timeline for a date range by handing the work
 * to Office365CalendarService. It passes the service the timeline's Settings and two factories
 * that create Group and Activity entities bound to that timeline, then yields what comes back
 * ordered by end time.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
    using Finkit.ManicTime.Client.Plugins;
    using Finkit.ManicTime.Plugins;
    using Finkit.ManicTime.Plugins.Activities;
    using Finkit.ManicTime.Plugins.Groups;
    using Finkit.ManicTime.Plugins.Timelines;
    using Finkit.ManicTime.Shared.AppSettings;
    using Finkit.ManicTime.Common.Servers.Repositories;
    using System.Collections.Generic;
    using System.Linq;
    using Finkit.ManicTime.Shared.Time;

    public class ExchangeCalendarActivityFetcher : IActivityFetcher
    {
        readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalenderService;
        private readonly IPE _iIpe;
        private readonly GlobalAppSettings _globalAppSettings;

        public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalenderService, IPE iIpe, GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _credentials = credentials;
            _office365CalenderService = office365CalenderService;
            _iIpe = iIpe;
            _globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// As an iterator, this method fetches nothing until the caller starts enumerating. OrderBy
        /// then reads the whole service result before the first activity is yielded, so the range
        /// is held in memory at once. Activities with equal end times keep the service's order
        /// because OrderBy is stable.
        /// </summary>
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, bool matchAdditionalData)
        {
            Settings settings = new Settings(timeline);
            foreach (var activity in _office365CalenderService.Office365CalendarEnumerate(timeline, startDate, endDate, query, settings, () => _timelineEntityFactory.Create<Group>(timeline), () => _timelineEntityFactory.Create<Activity>(timeline), _globalAppSettings).OrderBy(a => a.EndTime))
                yield return activity;
        }
    }
}
