/*
 * Registers BluebeamRevuRetriever with the dependency injection container as a singleton
 * IDocumentRetreiver, so one instance and its caches serve every lookup.
 */
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.BluebeamRevu;

public class BluebeamRevuPluginServiceConfigurator : IServiceConfigurator {
    public void ConfigureServices(IServiceCollection services) {
        services.AddSingleton<IDocumentRetreiver, BluebeamRevuRetriever>();
    }
}
