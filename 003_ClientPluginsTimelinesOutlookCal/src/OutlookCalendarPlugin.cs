using Finkit.ManicTime.Common.Exceptions;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// Plugin entry type; the name key, source type and timeline type identify it to the host.
    /// </summary>
    [Plugin]
    public class OutlookCalendarPlugin
    {
        #region Constants

        private const string PluginNameTranslationKey = "ManicTime.Plugin.OutlookCalendar.Name";

        /// <summary>
        /// Source and timeline type share one value but are separate constants; compare each
        /// against its own.
        /// </summary>
        public const string SourceTypeName = "ManicTime/OutlookCalendar";
        public const string TimelineTypeName = "ManicTime/OutlookCalendar";

        #endregion
    }
}
