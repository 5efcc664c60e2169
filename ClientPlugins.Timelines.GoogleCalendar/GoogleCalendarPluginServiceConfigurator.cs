/*
 * Registers the plugin's services for dependency injection. The calendar service and the importer,
 * fetcher and loader are shared singletons, while the wizard view model is transient, so each
 * request gets a new instance.
 */
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using ManicTime;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarPluginServiceConfigurator : IServiceConfigurator
{
	private readonly PluginContext pluginContext;

	public GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext)
	{
		this.pluginContext = pluginContext;
	}

	public void ConfigureServices(IServiceCollection services)
	{
		// Constructed directly because its only argument is the plugin's content directory path.
		services.AddSingleton(new GoogleCalendarService(pluginContext.ContentDir));
		services.AddSingleton<GoogleCalendarImporter>();
		services.AddSingleton<GoogleCalendarActivityFetcher>();
		services.AddSingleton<GoogleCalendarDayViewLoader>();
		services.AddTransient<AddGoogleCalendarTimelineViewModel>();
	}
}
