/*
 * Registers the Visio retriever as one shared IDocumentRetreiver instance, so its title-keyed
 * cache persists across every document lookup.
 */
using ManicTime;
using Microsoft.Extensions.DependencyInjection;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.Visio
{
    public class VisioPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<IDocumentRetreiver, VisioRetriever>();
        }
    }
}
