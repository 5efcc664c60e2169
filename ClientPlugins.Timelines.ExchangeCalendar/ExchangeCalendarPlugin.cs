/*
 * Registers the Exchange calendar timeline with the host when the plugin is constructed, keying
 * every registration by TimelineTypeName. It declares a timeline type that allows several
 * instances, factories for ExchangeCalendarTimeline and its SingleGroupActivity entities, the
 * injected day view loader and activity fetcher, a source type with help topic, icon and
 * description, and the factory for the add-timeline wizard view model.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;

namespace ClientPlugins.Timelines.ExchangeCalendar;

[Plugin]
public class ExchangeCalendarPlugin
{
    /// <summary>
    /// Translation key for the display name; it is resolved through the translator each time the
    /// lambdas below run, not once at construction.
    /// </summary>
    private const string PluginNameKey = "ManicTime.Plugin.ExchangeCalendar.Name";

    public ExchangeCalendarPlugin(ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry, ISourceTypeRegistry sourceTypeRegistry,
        Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager.PluginContext pluginContext, 
        ExchangeCalendarDayViewLoader loader, Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
        ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
    {
        TimelineType timelineType = new TimelineType(pluginContext.Spec,
            ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
            () => translator.GetTranslation(PluginNameKey))
            .WithAllowMultipleInstances();
        timelineTypeRegistry.RegisterTimeline(timelineType);
        // Each new timeline gets the source and timeline type names and takes its default display
        // name from its timeline type.
        timelineTypeRegistry.RegisterTimelineFactory<ExchangeCalendarTimeline>(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () =>
            new ExchangeCalendarTimeline(timelineType, ExchangeCalendarLoaderPluginConstants.SourceTypeName, ExchangeCalendarLoaderPluginConstants.TimelineTypeName, t => t.TimelineType.GetDefaultDisplayName()));
        timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new SingleGroupActivity());
        sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, loader);
        sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, exchangeCalendarActivityFetcher);
        // The source type name and description are also translated on demand, and the icon path
        // names this assembly and its resource.
        sourceTypeRegistry.RegisterSourceType(new SourceType(ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                () => translator.GetTranslation(PluginNameKey), SourceTypePriority.Regular)
            .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
            .WithIcon32Path("ClientPlugins.Timelines.ExchangeCalendar;V2023.2.4.0;icons/snapshot-32.ico")
            .WithGetDescription(() => translator.GetTranslation("ManicTime.Plugin.exchangeTimeline.long.description")));    
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, 
            createAddExchangeCalendarSourceTimelineViewModel);
    }
}
