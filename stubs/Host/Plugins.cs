// Stand-in for the host's plug-in contract: what a plug-in assembly implements or receives so that the
// host can compose it. The host itself is not here; example/PluginHost does its part.
using System;
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime
{
    /// <summary>Registers a plug-in's services in the host's container.</summary>
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    /// <summary>Marks the class the host creates, through its container, once the services are built.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    /// <summary>Where a plug-in lives and keeps its data, handed to its service configurator.</summary>
    public class PluginContext
    {
        public PluginContext(string spec, string assemblyDir, string contentDir)
        {
            Spec = spec;
            AssemblyDir = assemblyDir;
            ContentDir = contentDir;
        }

        /// <summary>The plug-in's name, as the host identifies it.</summary>
        public string Spec { get; }

        /// <summary>The folder of the plug-in's assembly.</summary>
        public string AssemblyDir { get; }

        /// <summary>The plug-in's own data folder.</summary>
        public string ContentDir { get; }
    }
}
