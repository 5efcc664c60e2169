using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.AutoDeskInventor;

public class AutoDeskInventorPluginServiceConfigurator : ManicTime.IServiceConfigurator
{
   public void ConfigureServices(IServiceCollection services)
   {
      // Registered as a singleton, so the host shares one retriever and its document cache across
      // every lookup instead of building a new one each time.
      services.AddSingleton<IDocumentRetreiver, InventorRetriever>();
   }
}
