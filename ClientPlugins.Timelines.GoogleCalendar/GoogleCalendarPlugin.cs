/*
 * Registers the Google Calendar timeline and source types with the host registries as soon as the
 * plugin is constructed. The constructor registers the timeline type, a timeline factory, an
 * activity entity factory, the day-view loader, the activity fetcher, the source type with its
 * help topic and the add-timeline view model factory, all under one type name string.
 */
using System;
using System.Xml.Serialization;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.GoogleCalendar;

[Plugin]
public class GoogleCalendarPlugin
{
	/// <summary>
	/// Source and timeline types share one name string.
	/// </summary>
	public const string SourceTypeName = @"ManicTime/GoogleCalendar";
	/// <summary>
	/// The source type below is registered with TimelineTypeName, so it matches SourceTypeName only
	/// while both constants hold the same string.
	/// </summary>
	public const string TimelineTypeName = @"ManicTime/GoogleCalendar";
	/// <summary>
	/// A localization key, not the text shown to the user.
	/// </summary>
	private const string DisplayName = "ManicTime.Plugin.GoogleCalendar.Name";

	public GoogleCalendarPlugin(ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry, ISourceTypeRegistry sourceTypeRegistry,
		PluginContext pluginContext, GoogleCalendarDayViewLoader loader, GoogleCalendarActivityFetcher activityFetcher,
		Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel)
	{
		// Each sign-in adds its own timeline, so several are allowed.
		TimelineType timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation(DisplayName))
			.WithAllowMultipleInstances();
		timelineTypeRegistry.RegisterTimeline(timelineType);
		// The factory captures the local timelineType, so every timeline it creates shares the one
		// registered type object.
		timelineTypeRegistry.RegisterTimelineFactory<GoogleCalendarTimeline>(TimelineTypeName, () =>
			new GoogleCalendarTimeline(timelineType, SourceTypeName, TimelineTypeName, t => t.TimelineType.GetDefaultDisplayName()));
		// Each activity belongs to the one group of its calendar.
		timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(TimelineTypeName, () => new SingleGroupActivity());
		// The loader and fetcher are container singletons, so one instance serves every timeline
		// of this type.
		sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, loader);
		sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, activityFetcher);
		sourceTypeRegistry.RegisterSourceType(new SourceType(TimelineTypeName, () => translator.GetTranslation(DisplayName), SourceTypePriority.Regular)
			.WithHelpTopic(WebTopics.HelpAddGoogleTimeline));
		// A Func is passed rather than an instance, and the view model is registered as transient,
		// so each add-timeline dialog gets a fresh one.
		sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName, createAddGoogleCalendarTimelineViewModel);
	}
}
