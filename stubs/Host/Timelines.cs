// Stand-in for the host's timeline model and registries: timeline types and factories, entity factories,
// source types, day-view loaders, activity fetchers and add-timeline wizards, recorded as registered so
// the example can list and use them.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;

namespace Finkit.ManicTime.Plugins
{
    /// <summary>Something a timeline holds: a group or an activity.</summary>
    public class TimelineEntity
    {
        public string SourceId { get; set; }
    }

    public interface ITimelineEntityFactory
    {
        /// <summary>A new entity for the timeline, made by the entity factory registered for its type when that makes a T.</summary>
        T Create<T>(Timeline timeline) where T : TimelineEntity, new();
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group : TimelineEntity
    {
        public string DisplayName { get; set; }

        public string DisplayKey { get; set; }

        /// <summary>An ARGB colour.</summary>
        public int Color { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public class Activity : TimelineEntity
    {
        public string DisplayName { get; set; }

        public string AdditionalData { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }

        public bool IsActive { get; set; } = true;

        public Group Group { get; set; }
    }
}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    /// <summary>An activity that belongs to exactly one group.</summary>
    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
    }
}

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType
    {
        private readonly Func<string> getDisplayName;

        public TimelineType(string spec, string typeName, Func<string> getDisplayName)
        {
            Spec = spec;
            TypeName = typeName;
            this.getDisplayName = getDisplayName;
        }

        /// <summary>The plug-in the type comes from.</summary>
        public string Spec { get; }

        public string TypeName { get; }

        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances()
        {
            AllowMultipleInstances = true;
            return this;
        }

        public string GetDefaultDisplayName() => getDisplayName();
    }

    /// <summary>A timeline: its values are kept in Properties under their names.</summary>
    public class Timeline
    {
        private readonly Func<Timeline, string> getDefaultDisplayName;
        private string displayName;

        public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            TypeName = typeName;
            GenericTypeName = genericTypeName;
            this.getDefaultDisplayName = getDefaultDisplayName;
        }

        public TimelineType TimelineType { get; }

        public string TypeName { get; }

        public string GenericTypeName { get; }

        public IDictionary<string, object> Properties { get; } = new ConcurrentDictionary<string, object>();

        public string TimelineKey { get; set; } = Guid.NewGuid().ToString();

        public string DisplayName
        {
            get => displayName ?? getDefaultDisplayName(this);
            set => displayName = value;
        }

        public string SourceTypeName { get; set; }

        public string SourceAddress { get; set; }

        public TimeSpan UpdateInterval { get; set; }

        /// <summary>The version of the saved timeline.</summary>
        public long Timestamp { get; set; }

        /// <summary>The property converted to T (also from a value read from JSON), or T's default when it is not set.</summary>
        public T GetPropertyValueOrDefault<T>(string name) =>
            Properties.TryGetValue(name, out var value) ? ValueConverter.Convert<T>(value) : default;
    }

    public interface ITimelineFactory
    {
        /// <summary>A new timeline of the type, made by the timeline factory registered for it.</summary>
        Timeline Create(string timelineTypeName, string displayName);
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);

        void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> createTimeline) where T : Timeline;

        void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> createEntity) where T : TimelineEntity;
    }

    public enum SourceTypePriority
    {
        Low,
        Regular,
        High
    }

    public class SourceType
    {
        private readonly Func<string> getDisplayName;

        public SourceType(string name, Func<string> getDisplayName, SourceTypePriority priority)
        {
            Name = name;
            this.getDisplayName = getDisplayName;
            Priority = priority;
        }

        public string Name { get; }

        public SourceTypePriority Priority { get; }

        public string DisplayName => getDisplayName();

        public string HelpTopic { get; private set; }

        public string Icon32Path { get; private set; }

        public Func<string> GetDescription { get; private set; }

        public SourceType WithHelpTopic(string helpTopic)
        {
            HelpTopic = helpTopic;
            return this;
        }

        public SourceType WithIcon32Path(string icon32Path)
        {
            Icon32Path = icon32Path;
            return this;
        }

        public SourceType WithGetDescription(Func<string> getDescription)
        {
            GetDescription = getDescription;
            return this;
        }
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);

        void RegisterDayViewLoader(string timelineTypeName, IDayViewLoader loader);

        void RegisterActivityFetcher(string timelineTypeName, IActivityFetcher fetcher);

        void RegisterAddTimelineViewModelFactory(string timelineTypeName, Func<WizardModel<TimelineEditorWizardState>> createViewModel);
    }

    /// <summary>The host's timeline registry: what the plug-ins registered, and the factories that use it.</summary>
    public class TimelineRegistry : ITimelineTypeRegistry, ITimelineFactory, ITimelineEntityFactory
    {
        public Dictionary<string, TimelineType> TimelineTypes { get; } = new Dictionary<string, TimelineType>();

        public Dictionary<string, (Type Type, Func<Timeline> Create)> TimelineFactories { get; } = new Dictionary<string, (Type Type, Func<Timeline> Create)>();

        public Dictionary<string, List<(Type Type, Func<TimelineEntity> Create)>> EntityFactories { get; } = new Dictionary<string, List<(Type Type, Func<TimelineEntity> Create)>>();

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes[timelineType.TypeName] = timelineType;

        public void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> createTimeline) where T : Timeline =>
            TimelineFactories[timelineTypeName] = (typeof(T), createTimeline);

        public void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> createEntity) where T : TimelineEntity
        {
            if (!EntityFactories.TryGetValue(timelineTypeName, out var factories))
                EntityFactories[timelineTypeName] = factories = new List<(Type Type, Func<TimelineEntity> Create)>();
            factories.Add((typeof(T), createEntity));
        }

        public Timeline Create(string timelineTypeName, string displayName)
        {
            if (!TimelineFactories.TryGetValue(timelineTypeName, out var factory))
                throw new ArgumentException("No timeline factory is registered for " + timelineTypeName);

            var timeline = factory.Create();
            if (!string.IsNullOrEmpty(displayName))
                timeline.DisplayName = displayName;
            return timeline;
        }

        public T Create<T>(Timeline timeline) where T : TimelineEntity, new()
        {
            var factory = EntityFactories.GetValueOrDefault(timeline.TimelineType.TypeName)?.FirstOrDefault(f => typeof(T).IsAssignableFrom(f.Type));
            return factory?.Create is { } create ? (T)create() : new T();
        }
    }

    /// <summary>The host's source type registry: what the plug-ins registered for each timeline type.</summary>
    public class SourceTypeRegistry : ISourceTypeRegistry
    {
        public Dictionary<string, SourceType> SourceTypes { get; } = new Dictionary<string, SourceType>();

        public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new Dictionary<string, IDayViewLoader>();

        public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = new Dictionary<string, IActivityFetcher>();

        public Dictionary<string, Func<WizardModel<TimelineEditorWizardState>>> AddTimelineViewModelFactories { get; } = new Dictionary<string, Func<WizardModel<TimelineEditorWizardState>>>();

        public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.Name] = sourceType;

        public void RegisterDayViewLoader(string timelineTypeName, IDayViewLoader loader) => DayViewLoaders[timelineTypeName] = loader;

        public void RegisterActivityFetcher(string timelineTypeName, IActivityFetcher fetcher) => ActivityFetchers[timelineTypeName] = fetcher;

        public void RegisterAddTimelineViewModelFactory(string timelineTypeName, Func<WizardModel<TimelineEditorWizardState>> createViewModel) =>
            AddTimelineViewModelFactories[timelineTypeName] = createViewModel;
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    using Finkit.ManicTime.Plugins.Folders;

    public class DayViewLoadResult
    {
        public DayViewLoadResult(Activity[] activities, Folder[] folders, Group[] groups)
        {
            Activities = activities;
            Folders = folders;
            Groups = groups;
        }

        public Activity[] Activities { get; }

        public Folder[] Folders { get; }

        public Group[] Groups { get; }
    }

    public interface IDayViewLoader
    {
        /// <summary>Loads the timelines' activities for the day view; onLoadComplete gets the results or the error.</summary>
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    public interface IActivityFetcher
    {
        /// <summary>The timeline's activities from timeline date startDate to endDate that match the query.</summary>
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, bool matchAdditionalData);
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>Saves timelines for the host: keeps each and gives it back with a new Timestamp.</summary>
    public class TimelinesMessageClient
    {
        private long lastTimestamp;

        public ConcurrentDictionary<string, Timeline> SavedTimelines { get; } = new ConcurrentDictionary<string, Timeline>();

        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            timeline.Timestamp = Interlocked.Increment(ref lastTimestamp);
            SavedTimelines[timeline.TimelineKey] = timeline;
            return Task.FromResult(timeline);
        }
    }
}
