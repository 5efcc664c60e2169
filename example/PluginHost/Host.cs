using System.Reflection;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace PluginHost;

/// <summary>Does the host's part: composes the plug-ins found beside it and answers typed commands.</summary>
public class Host
{
    private readonly IServiceProvider services;

    /// <summary>The host's container: the plug-ins' services and the host's own.</summary>
    public IServiceProvider Services => services;
    private readonly List<(string Plugin, object Service)> registered = new();

    private Host(IServiceProvider services)
    {
        this.services = services;
    }

    /// <summary>
    /// Finds the plug-in assemblies beside this program, runs their service configurators, registers the
    /// host's services, builds the container and creates each plug-in's [Plugin] class.
    /// The host settings (a JSON object) are handed to the plug-ins as they are; DataDir, the folder of
    /// the plug-ins' data, defaults to "data".
    /// </summary>
    public static Host Compose(string settingsPath = null)
    {
        var settings = settingsPath is null ? new JObject() : JObject.Parse(File.ReadAllText(settingsPath));
        var dataDir = Path.GetFullPath((string)settings["DataDir"] ?? "data");
        settings["DataDir"] = dataDir;

        var plugins = Directory.GetFiles(AppContext.BaseDirectory, "*.dll")
            .Where(f => Path.GetFileName(f).StartsWith("Plugins.") || Path.GetFileName(f).StartsWith("ClientPlugins."))
            .Select(f => Assembly.LoadFrom(f))
            .Select(a => (Assembly: a, Context: new PluginContext(a.GetName().Name, Path.GetDirectoryName(a.Location),
                Path.Combine(dataDir, "Plugins", a.GetName().Name))))
            .ToList();

        var collection = new ServiceCollection();
        var owners = new List<(string Plugin, Type Service)>();
        foreach (var plugin in plugins)
        {
            foreach (var type in plugin.Assembly.GetTypes().Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var constructor = type.GetConstructors().First();
                var configurator = (IServiceConfigurator)constructor.Invoke(constructor.GetParameters()
                    .Select(p => p.ParameterType == typeof(PluginContext) ? plugin.Context : null).ToArray());
                var before = collection.Count;
                configurator.ConfigureServices(collection);
                owners.AddRange(collection.Skip(before).Select(d => (plugin.Context.Spec, d.ServiceType)));
            }
        }

        collection.AddSingleton(new GlobalAppSettings(settings.Properties().ToDictionary(p => p.Name, p => p.Value.ToObject<object>())));

        var host = new Host(collection.BuildServiceProvider());
        foreach (var serviceType in new[] { typeof(IDocumentRetreiver), typeof(IApplicationStatusProvider) })
        {
            var names = owners.Where(o => o.Service == serviceType).Select(o => o.Plugin).ToList();
            host.registered.AddRange(host.services.GetServices(serviceType).Select((s, i) => (names[i], s)));
        }

        foreach (var plugin in plugins)
        {
            foreach (var type in plugin.Assembly.GetTypes().Where(t => t.GetCustomAttribute<PluginAttribute>() != null))
            {
                var given = type.GetConstructors().First().GetParameters().Select(p => p.ParameterType)
                    .Where(t => t == typeof(PluginContext) || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Func<>))
                    .Select(t => t == typeof(PluginContext) ? plugin.Context : typeof(Host).GetMethod(nameof(Factory), BindingFlags.NonPublic | BindingFlags.Static)!
                        .MakeGenericMethod(t.GetGenericArguments()[0]).Invoke(null, new object[] { host.services }));
                ActivatorUtilities.CreateInstance(host.services, type, given.ToArray());
            }
        }

        return host;
    }

    private static Func<T> Factory<T>(IServiceProvider services) => () => services.GetRequiredService<T>();

    /// <summary>Runs one command line and writes its answer.</summary>
    public void Run(string commandLine, TextWriter output)
    {
        var words = commandLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            switch (words.FirstOrDefault())
            {
                case null:
                    return;
                case "plugins":
                    foreach (var (plugin, service) in registered)
                        output.WriteLine($"{plugin}: {Describe(service)} {service.GetType().FullName}");
                    return;
                case "document" when words.Length >= 4:
                    output.WriteLine(Document(new ApplicationInfo
                    {
                        ProcessName = words[1],
                        ProcessId = NumberOrNull(words[2]),
                        ProductMajorPart = NumberOrNull(words[3]),
                        WindowTitle = string.Join(' ', words.Skip(4))
                    }));
                    return;
                case "status" when words.Length == 3:
                    output.WriteLine(Status(new ActiveProcess { ProcessName = words[1], ProcessId = int.Parse(words[2]) }));
                    return;
                default:
                    output.WriteLine("commands: plugins | document <process> <pid> <major version or -> <window title...> | status <process> <pid> | quit");
                    return;
            }
        }
        catch (Exception e)
        {
            output.WriteLine("error: " + e.Message);
        }
    }

    private string Document(ApplicationInfo application)
    {
        var document = registered.Select(r => r.Service).OfType<IDocumentRetreiver>()
            .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0)
            .Select(r => r.GetDocument(application))
            .FirstOrDefault(d => d != null);
        return document is null ? "no document" : $"document: {document.DocumentGroupName} | {document.DocumentName} | {document.DocumentType}";
    }

    private string Status(ActiveProcess process)
    {
        var status = registered.Select(r => r.Service).OfType<IApplicationStatusProvider>()
            .OrderByDescending(p => p.GetType().GetCustomAttribute<ApplicationStatusProviderAttribute>()?.ApplicationStatusPriority)
            .Select(p => p.GetApplicationStatus(process, IntPtr.Zero))
            .FirstOrDefault(s => s != null);
        return status is null ? "no status" : $"status: {status}";
    }

    private static string Describe(object service) => service switch
    {
        IDocumentRetreiver => "document retriever",
        IApplicationStatusProvider => "status provider",
        _ => "service"
    };

    private static int? NumberOrNull(string word) => int.TryParse(word, out var number) ? number : null;
}
