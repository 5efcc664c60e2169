/*
 * Registers the plugin's services: authentication, credentials, the Office 365 calendar service,
 * the activity fetcher and the day view loader each as one shared instance, and the wizard view
 * model as transient.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarPluginServiceConfigurator: IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<Office365Authentication>();
        services.AddSingleton<ExchangeCalendarActivityFetcher>();
        services.AddSingleton<Office365Credentials>();
        services.AddSingleton<ExchangeCalendarDayViewLoader>();
        services.AddTransient<AddExchangeCalendarSourceTimelineViewModel>();
        services.AddSingleton<Office365CalendarService>();
    }
}
