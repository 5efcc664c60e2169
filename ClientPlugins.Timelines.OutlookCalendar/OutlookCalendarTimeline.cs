/*
 * Extends the host Timeline with two settings, the chosen calendars and a categories flag, kept in
 * the base Properties dictionary under fixed string keys. When a getter's lookup yields null, it
 * stores a default through its setter, so the first read saves an empty list or false.
 */
using System.Collections.Generic;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarTimeline : Timeline
    {
        #region Constructors

        public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, System.Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        { }

        #endregion
        public List<OutlookCalendar> OutlookCalendars
        {
            get
            {
                var value = GetPropertyValueOrDefault<List<OutlookCalendar>>("OutlookCalendars");
                // In the null case the returned list is the instance just stored, so adding to it
                // changes the saved setting.
                return value ?? (OutlookCalendars = new List<OutlookCalendar>());
            }
            set => ((System.Collections.Concurrent.ConcurrentDictionary<string, object>)Properties)["OutlookCalendars"] = value;
        }
        
        public bool UseCategories
        {
            get
            {
                var value = GetPropertyValueOrDefault<bool?>("UseCategories");
                return value ?? (UseCategories = false);
            }
            set => ((System.Collections.Concurrent.ConcurrentDictionary<string, object>)Properties)["UseCategories"] = value;
        }
    }
}
