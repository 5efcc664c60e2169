using System.Globalization;
using System.Reflection;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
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
    private readonly TimelineRegistry timelines;
    private readonly SourceTypeRegistry sourceTypes;
    private readonly List<(string Plugin, object Service)> registered = new();

    private Host(IServiceProvider services)
    {
        this.services = services;
        timelines = services.GetRequiredService<TimelineRegistry>();
        sourceTypes = services.GetRequiredService<SourceTypeRegistry>();
    }

    /// <summary>The host's container: the plug-ins' services and the host's own.</summary>
    public IServiceProvider Services => services;

    /// <summary>
    /// Finds the plug-in assemblies beside this program, runs their service configurators, registers the
    /// host's services, builds the container and creates each plug-in's [Plugin] class.
    /// The host settings (a JSON object) are handed to the plug-ins as they are; DataDir, the folder of
    /// the plug-ins' data, defaults to "data".
    /// </summary>
    public static Host Compose(string settingsPath = null)
    {
        // With no settings file, the settings are empty and DataDir takes its default.
        var settings = settingsPath is null ? new JObject() : JObject.Parse(File.ReadAllText(settingsPath));
        var dataDir = Path.GetFullPath((string)settings["DataDir"] ?? "data");
        // Written back as a full path, so the plug-ins get an absolute folder that does not depend
        // on the working directory.
        settings["DataDir"] = dataDir;

        // Only assemblies named Plugins.* or ClientPlugins.* in the program folder are loaded.
        // Each gets its own data folder, DataDir/Plugins/<assembly name>.
        var plugins = Directory.GetFiles(AppContext.BaseDirectory, "*.dll")
            .Where(f => Path.GetFileName(f).StartsWith("Plugins.") || Path.GetFileName(f).StartsWith("ClientPlugins."))
            .Select(f => Assembly.LoadFrom(f))
            .Select(a => (Types: LoadableTypes(a), Context: new PluginContext(a.GetName().Name, Path.GetDirectoryName(a.Location),
                Path.Combine(dataDir, "Plugins", a.GetName().Name))))
            .ToList();

        var collection = new ServiceCollection();
        var owners = new List<(string Plugin, Type Service)>();
        foreach (var plugin in plugins)
        {
            foreach (var type in plugin.Types.Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
            {
                // The first public constructor is used. A PluginContext parameter gets the
                // plug-in's context, and every other parameter gets null.
                var constructor = type.GetConstructors().First();
                var configurator = (IServiceConfigurator)constructor.Invoke(constructor.GetParameters()
                    .Select(p => p.ParameterType == typeof(PluginContext) ? plugin.Context : null).ToArray());
                // The descriptors past this count are the ones this configurator added, so each
                // can be recorded with the name of the plug-in that added it.
                var before = collection.Count;
                configurator.ConfigureServices(collection);
                owners.AddRange(collection.Skip(before).Select(d => (plugin.Context.Spec, d.ServiceType)));
            }
        }

        // These come after the plug-ins' registrations, so for the same service type the container
        // resolves the host's.
        collection.AddSingleton(new GlobalAppSettings(settings.Properties().ToDictionary(p => p.Name, p => p.Value.ToObject<object>())));
        collection.AddSingleton<TimelineRegistry>();
        collection.AddSingleton<ITimelineTypeRegistry>(p => p.GetRequiredService<TimelineRegistry>());
        collection.AddSingleton<ITimelineFactory>(p => p.GetRequiredService<TimelineRegistry>());
        collection.AddSingleton<ITimelineEntityFactory>(p => p.GetRequiredService<TimelineRegistry>());
        collection.AddSingleton<SourceTypeRegistry>();
        collection.AddSingleton<ISourceTypeRegistry>(p => p.GetRequiredService<SourceTypeRegistry>());
        collection.AddSingleton<ITranslator, Translator>();
        collection.AddSingleton<TimelinesMessageClient>();
        collection.AddSingleton<IPE, PE>();

        var host = new Host(collection.BuildServiceProvider());
        foreach (var serviceType in new[] { typeof(IDocumentRetreiver), typeof(IApplicationStatusProvider) })
        {
            // GetServices returns implementations in registration order, which is also the order
            // of owners, so the i-th service pairs with the i-th name. A registration of these
            // types not made by a configurator would break the pairing or run past the list.
            var names = owners.Where(o => o.Service == serviceType).Select(o => o.Plugin).ToList();
            host.registered.AddRange(host.services.GetServices(serviceType).Select((s, i) => (names[i], s)));
        }

        foreach (var plugin in plugins)
        {
            foreach (var type in plugin.Types.Where(t => t.GetCustomAttribute<PluginAttribute>() != null))
            {
                // A [Plugin] class is handed its PluginContext and, for each Func<T> parameter, a
                // function that resolves T from the container when called. ActivatorUtilities
                // fills the remaining parameters from the container.
                var given = type.GetConstructors().First().GetParameters().Select(p => p.ParameterType)
                    .Where(t => t == typeof(PluginContext) || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Func<>))
                    .Select(t => t == typeof(PluginContext) ? plugin.Context : typeof(Host).GetMethod(nameof(Factory), BindingFlags.NonPublic | BindingFlags.Static)!
                        .MakeGenericMethod(t.GetGenericArguments()[0]).Invoke(null, new object[] { host.services }));
                // The host keeps no reference to the created instance.
                ActivatorUtilities.CreateInstance(host.services, type, given.ToArray());
            }
        }

        return host;
    }

    /// <summary>The assembly's types, less those that need WPF, which does not run here.</summary>
    private static Type[] LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            // Types that failed to load come back as null and are skipped, so the rest of the
            // assembly stays usable.
            return e.Types.Where(t => t != null).ToArray();
        }
    }

    /// <summary>
    /// Resolves on every call, not when the plug-in is built.
    /// </summary>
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
                    Plugins(output);
                    return;
                // The words after the fourth form the window title. "-" or any non-number for the
                // pid or version gives null.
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
                    // A pid that is not a number throws here and is reported as an error below.
                    output.WriteLine(Status(new ActiveProcess { ProcessName = words[1], ProcessId = int.Parse(words[2]) }));
                    return;
                case "dayview" when words.Length == 5:
                    // Dates are parsed with the invariant culture, so the current culture cannot
                    // change how they are read.
                    DayView(NewTimeline(words[1], words[2]), DateTime.Parse(words[3], CultureInfo.InvariantCulture), DateTime.Parse(words[4], CultureInfo.InvariantCulture), output);
                    return;
                case "activities" when words.Length >= 5:
                    var timeline = NewTimeline(words[1], words[2]);
                    // A timeline type with no registered fetcher throws KeyNotFoundException,
                    // which is reported below. The dates are passed as day numbers, and the words
                    // after the fifth form the query.
                    foreach (var activity in sourceTypes.ActivityFetchers[timeline.TimelineType.TypeName].Enumerate(timeline,
                                 DateOnly.Parse(words[3], CultureInfo.InvariantCulture).DayNumber, DateOnly.Parse(words[4], CultureInfo.InvariantCulture).DayNumber,
                                 string.Join(' ', words.Skip(5)), false))
                        output.WriteLine(Describe(activity));
                    return;
                default:
                    output.WriteLine("commands: plugins | document <process> <pid> <major version or -> <window title...> | status <process> <pid>"
                                     + " | dayview <timeline type> <timeline.json> <from> <to> | activities <timeline type> <timeline.json> <first date> <last date> [query] | quit");
                    return;
            }
        }
        catch (Exception e)
        {
            // The innermost exception is shown, so wrappers such as a TargetInvocationException
            // from a reflected constructor do not hide the cause.
            output.WriteLine("error: " + e.GetBaseException().Message);
        }
    }

    private void Plugins(TextWriter output)
    {
        foreach (var (plugin, service) in registered)
            output.WriteLine($"{plugin}: {(service is IDocumentRetreiver ? "document retriever" : "status provider")} {service.GetType().FullName}");
        foreach (var type in timelines.TimelineTypes.Values)
            output.WriteLine($"{type.TypeName}: timeline type{(type.AllowMultipleInstances ? " (multiple instances)" : "")}");
        foreach (var (name, factory) in timelines.TimelineFactories)
            output.WriteLine($"{name}: timeline factory {factory.Type.FullName}");
        foreach (var (name, factories) in timelines.EntityFactories)
            output.WriteLine($"{name}: entity factory {string.Join(", ", factories.Select(f => f.Type.FullName))}");
        foreach (var sourceType in sourceTypes.SourceTypes.Values)
            output.WriteLine($"{sourceType.Name}: source type {sourceType.DisplayName} (help {sourceType.HelpTopic})");
        foreach (var (name, loader) in sourceTypes.DayViewLoaders)
            output.WriteLine($"{name}: day-view loader {loader.GetType().FullName}");
        foreach (var (name, fetcher) in sourceTypes.ActivityFetchers)
            output.WriteLine($"{name}: activity fetcher {fetcher.GetType().FullName}");
        foreach (var (name, createViewModel) in sourceTypes.AddTimelineViewModelFactories)
            output.WriteLine($"{name}: add-timeline wizard {createViewModel().GetType().FullName}");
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

    /// <summary>
    /// A timeline of the type, made by its registered factory, with the values of the JSON file: the
    /// timeline's own properties (such as TimelineKey) by name, the rest in its Properties.
    /// </summary>
    private Timeline NewTimeline(string timelineTypeName, string path)
    {
        var timeline = services.GetRequiredService<ITimelineFactory>().Create(timelineTypeName, "");
        foreach (var value in JObject.Parse(File.ReadAllText(path)).Properties())
        {
            // Property names match case-sensitively. Unknown or read-only names go into Properties
            // as objects converted from the JSON.
            var property = timeline.GetType().GetProperty(value.Name);
            if (property?.CanWrite == true)
                property.SetValue(timeline, value.Value.ToObject(property.PropertyType));
            else
                timeline.Properties[value.Name] = value.Value.ToObject<object>();
        }
        return timeline;
    }

    private void DayView(Timeline timeline, DateTime from, DateTime to, TextWriter output)
    {
        var loaded = new TaskCompletionSource<(Dictionary<Timeline, DayViewLoadResult> Results, Exception Error)>();
        // The loader answers through a callback, possibly on another thread. TrySetResult keeps
        // the first answer and ignores any later one.
        sourceTypes.DayViewLoaders[timeline.TimelineType.TypeName].BeginLoad(new Dictionary<Timeline, object> { [timeline] = null }, from, to,
            (results, error) => loaded.TrySetResult((results, error)));
        if (!loaded.Task.Wait(TimeSpan.FromMinutes(1)))
            throw new TimeoutException("the day-view loader did not answer");

        var (results, error) = loaded.Task.Result;
        if (error != null)
            throw error;
        // Throws if the loader's results leave out the timeline.
        foreach (var activity in results[timeline].Activities.OrderBy(a => a.StartTime))
            output.WriteLine(Describe(activity));
    }

    private static string Describe(Activity activity) =>
        $"{activity.StartTime:yyyy-MM-dd HH:mm} - {activity.EndTime:yyyy-MM-dd HH:mm} | {activity.DisplayName} | {activity.Group?.DisplayName} #{activity.Group?.Color:X8}"
        + $" | {activity.AdditionalData}{(activity.IsActive ? "" : " | inactive")}";

    /// <summary>
    /// "-" or any text that is not an integer gives null.
    /// </summary>
    private static int? NumberOrNull(string word) => int.TryParse(word, out var number) ? number : null;

    /// <summary>The host service that the calendar plug-ins receive and do not call.</summary>
    private class PE : IPE
    {
    }
}
