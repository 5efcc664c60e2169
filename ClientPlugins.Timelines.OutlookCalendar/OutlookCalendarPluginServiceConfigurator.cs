using Microsoft.Extensions.DependencyInjection;
using MT = ManicTime;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarPluginServiceConfigurator : MT::IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            // Registered as singletons, so one instance serves every timeline; it must not keep
            // per-timeline state.
            services.AddSingleton<OutlookCalendarDayViewLoader>();
            services.AddSingleton<OutlookCalendarActivityFetcher>();
            // Transient, so each add or edit of a timeline gets a fresh wizard page.
            services.AddTransient<Wizard.AddOutlookCalendarSourceTimelineViewModel>();
        }
    }
}
