/*
 * Builds one jump list retriever and one title retriever that wraps it, using the plugin's
 * assembly and content directories, and registers them as singletons.
 */
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.CustomTitle
{
    public class CustomTitlePluginServiceConfigurator : IServiceConfigurator
    {
        private readonly PluginContext pluginContext;

        public CustomTitlePluginServiceConfigurator(PluginContext pluginContext)
        {
            this.pluginContext = pluginContext;
        }

        public void ConfigureServices(IServiceCollection services)
        {
            var jumpListRecentFileRetriever = new JumpListRecentFileRetriever();
            var customTitleRetriever = new CustomTitleRetreiver(pluginContext.AssemblyDir, pluginContext.ContentDir,
                jumpListRecentFileRetriever);


            services.AddSingleton(customTitleRetriever);
            // The same instance is registered under its own type and as IDocumentRetreiver, so
            // both resolve to one object.
            services.AddSingleton<IDocumentRetreiver>(customTitleRetriever);
            services.AddSingleton(jumpListRecentFileRetriever);
        }
    }
}
