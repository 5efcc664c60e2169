// Stand-in for the host's settings: the host settings the example is given, read as typed values, with
// subscribers told when one changes.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using Finkit.ManicTime.Shared.Logging;
using Newtonsoft.Json.Linq;

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        /// <summary>The setting converted to T, or T's default when it is not set.</summary>
        T Get<T>(string name);
    }

    public class GlobalAppSettings
    {
        private readonly ConcurrentDictionary<string, object> values;
        private readonly List<Action<IGlobalAppSettingsSnapshot>> subscribers = new List<Action<IGlobalAppSettingsSnapshot>>();

        public GlobalAppSettings(IDictionary<string, object> values)
        {
            this.values = new ConcurrentDictionary<string, object>(values);
        }

        public IGlobalAppSettingsSnapshot GetSnapshot() => new Snapshot(new Dictionary<string, object>(values));

        /// <summary>Changes a setting and tells the subscribers.</summary>
        public void Set(string name, object value)
        {
            values[name] = value;
            var snapshot = GetSnapshot();
            Action<IGlobalAppSettingsSnapshot>[] current;
            lock (subscribers)
                current = subscribers.ToArray();
            foreach (var subscriber in current)
            {
                try
                {
                    subscriber(snapshot);
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                }
            }
        }

        /// <summary>Calls onChanged after each change, until the result is disposed; what it throws is logged.</summary>
        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> onChanged)
        {
            lock (subscribers)
                subscribers.Add(onChanged);
            return new Subscription(() =>
            {
                lock (subscribers)
                    subscribers.Remove(onChanged);
            });
        }

        private class Snapshot : IGlobalAppSettingsSnapshot
        {
            private readonly Dictionary<string, object> values;

            public Snapshot(Dictionary<string, object> values)
            {
                this.values = values;
            }

            public T Get<T>(string name) => ValueConverter.Convert<T>(values.GetValueOrDefault(name));
        }

        private class Subscription : IDisposable
        {
            private readonly Action dispose;

            public Subscription(Action dispose)
            {
                this.dispose = dispose;
            }

            public void Dispose() => dispose();
        }
    }

    public static class GlobalAppSettingsSnapshotExtensions
    {
        /// <summary>The host's data folder.</summary>
        public static string DataDir(this IGlobalAppSettingsSnapshot settings) => settings.Get<string>("DataDir");
    }

    /// <summary>Converts a stored value, or one read from JSON or text, to the type asked for.</summary>
    public static class ValueConverter
    {
        public static T Convert<T>(object value)
        {
            if (value is null)
                return default;
            if (value is T typed)
                return typed;
            if (value is JToken token)
                return token.ToObject<T>();

            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return value is string text
                ? (T)TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text)
                : (T)System.Convert.ChangeType(value, type);
        }
    }
}
