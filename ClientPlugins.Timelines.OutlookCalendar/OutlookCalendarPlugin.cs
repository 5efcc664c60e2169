/*
 * Registers the Outlook calendar timeline with the host when the plugin is constructed. Injection
 * supplies the registries, the day view loader, the activity fetcher and a factory for the wizard
 * view model. The constructor then registers the timeline type, a timeline factory, an activity
 * entity factory, the loader, the fetcher, the source type and the add-timeline view model
 * factory, all keyed by the same type name. The display name is passed as a delegate, so the
 * translation is looked up only when the host calls it.
 */
using System;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    [Plugin]
    public class OutlookCalendarPlugin
    {
        #region Constants

        private const string PluginNameTranslationKey = "ManicTime.Plugin.OutlookCalendar.Name";

        /// <summary>
        /// SourceTypeName and TimelineTypeName hold the same string; the registrations below key
        /// only on TimelineTypeName, while the timeline factory is given both.
        /// </summary>
        public const string SourceTypeName = "ManicTime/OutlookCalendar";
        public const string TimelineTypeName = "ManicTime/OutlookCalendar";

        #endregion

        #region Constructors

        public OutlookCalendarPlugin(ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry, ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext, OutlookCalendarDayViewLoader loader, OutlookCalendarActivityFetcher activityFetcher,
            Func<AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel)
        {
            // Several timelines are allowed, each with its own Outlook calendars.
            var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation(PluginNameTranslationKey))
                .WithAllowMultipleInstances();
            timelineTypeRegistry.RegisterTimeline(timelineType);
            // The factory captures the timelineType instance registered above, so each timeline it
            // creates refers to that same registered type.
            timelineTypeRegistry.RegisterTimelineFactory<OutlookCalendarTimeline>(TimelineTypeName, () =>
                new OutlookCalendarTimeline(timelineType, SourceTypeName, TimelineTypeName, t => t.TimelineType.GetDefaultDisplayName()));
            // Each activity belongs to one group: its calendar's, its category's or its subject's.
            timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(TimelineTypeName, () => new SingleGroupActivity());
            sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, loader);
            sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, activityFetcher);
            sourceTypeRegistry.RegisterSourceType(new SourceType(TimelineTypeName, () => translator.GetTranslation(PluginNameTranslationKey), SourceTypePriority.Regular));
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName, createAddOutlookCalendarSourceTimelineViewModel);
        }

        #endregion
    }
}
