// Stand-in for the host's shared helpers: collections, string and URL helpers, and the application log.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Finkit.ManicTime.Shared
{
    /// <summary>A dictionary that is not changed after it is made.</summary>
    public class ReadOnlyDictionary<TKey, TValue>
    {
        public static readonly ReadOnlyDictionary<TKey, TValue> Empty = new ReadOnlyDictionary<TKey, TValue>(new Dictionary<TKey, TValue>());

        private readonly Dictionary<TKey, TValue> items;

        public ReadOnlyDictionary(Dictionary<TKey, TValue> items)
        {
            this.items = items;
        }

        public TValue GetValueOrDefault(TKey key)
        {
            return items.TryGetValue(key, out var value) ? value : default;
        }
    }

    /// <summary>
    /// Keeps at most maxItemCount values (the least recently used go first) and each for at most maxAge
    /// from when it was set, or from when it was last read with refreshOnRead. Null limits are no limits.
    /// </summary>
    public class LruCache<TKey, TValue>
    {
        private readonly int? maxItemCount;
        private readonly TimeSpan? maxAge;
        private readonly Action<TKey, TValue> onRemoved;
        private readonly Func<DateTime> getNow;
        private readonly bool refreshOnRead;
        private readonly Dictionary<TKey, LinkedListNode<(TKey Key, TValue Value, DateTime Time)>> items;
        private readonly LinkedList<(TKey Key, TValue Value, DateTime Time)> order = new LinkedList<(TKey Key, TValue Value, DateTime Time)>();

        public LruCache(int? maxItemCount, TimeSpan? maxAge, IEqualityComparer<TKey> comparer = null,
            Action<TKey, TValue> onRemoved = null, Func<DateTime> getNow = null, bool refreshOnRead = false)
        {
            this.maxItemCount = maxItemCount;
            this.maxAge = maxAge;
            this.onRemoved = onRemoved;
            this.getNow = getNow ?? (() => DateTime.UtcNow);
            this.refreshOnRead = refreshOnRead;
            items = new Dictionary<TKey, LinkedListNode<(TKey Key, TValue Value, DateTime Time)>>(comparer);
        }

        public TValue this[TKey key]
        {
            set
            {
                lock (order)
                {
                    if (items.TryGetValue(key, out var node))
                        Remove(node, false);
                    items[key] = order.AddFirst((key, value, getNow()));
                    while (maxItemCount.HasValue && order.Count > maxItemCount.Value)
                        Remove(order.Last, true);
                }
            }
        }

        /// <summary>The value kept for the key, or the default when none is kept (or the key is null).</summary>
        public TValue GetValueOrDefault(TKey key)
        {
            if (key is null)
                return default;

            lock (order)
            {
                if (!items.TryGetValue(key, out var node))
                    return default;

                var now = getNow();
                if (maxAge.HasValue && now - node.Value.Time > maxAge.Value)
                {
                    Remove(node, true);
                    return default;
                }

                order.Remove(node);
                order.AddFirst(node);
                if (refreshOnRead)
                    node.Value = (node.Value.Key, node.Value.Value, now);

                return node.Value.Value;
            }
        }

        private void Remove(LinkedListNode<(TKey Key, TValue Value, DateTime Time)> node, bool notify)
        {
            order.Remove(node);
            items.Remove(node.Value.Key);
            if (notify)
                onRemoved?.Invoke(node.Value.Key, node.Value.Value);
        }
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class StringExtensions
    {
        public static bool IsAnyOfIgnoringCase(this string value, params string[] candidates)
        {
            return candidates.Any(c => string.Equals(value, c, StringComparison.OrdinalIgnoreCase));
        }
    }

    public static class EnumerableExtensions
    {
        public static ReadOnlyDictionary<TKey, TValue> ToReadOnlyDictionary<T, TKey, TValue>(this IEnumerable<T> items,
            Func<T, TKey> keySelector, Func<T, TValue> valueSelector)
        {
            return new ReadOnlyDictionary<TKey, TValue>(items.ToDictionary(keySelector, valueSelector));
        }
    }

    public static class IOHelper
    {
        /// <summary>Runs the action, trying again a few times while it fails with an IOException (a file in use).</summary>
        public static void PerformIOActionWithRetry(Action action)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (System.IO.IOException) when (attempt < 5)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
        }
    }

    public static class UrlHelper
    {
        private static readonly Regex UrlRegex = new Regex(@"\b(?:[a-z][a-z0-9+.-]*://|www\.)\S+", RegexOptions.IgnoreCase);

        /// <summary>The first absolute URL in the text (one starting with "www." is taken as http), or null.</summary>
        public static Uri ExtractUrl(string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;

            var match = UrlRegex.Match(text);
            if (!match.Success)
                return null;

            var value = match.Value.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? "http://" + match.Value : match.Value;
            return Uri.TryCreate(value, UriKind.Absolute, out var url) ? url : null;
        }
    }
}

namespace ManicTime.Api.Shared.Integration
{
    public static class TupleExtensions
    {
        /// <summary>True when every item of the tuple is null: a lookup that found nothing.</summary>
        public static bool IsNull<T1, T2, T3>(this (T1, T2, T3) tuple) => tuple.Item1 is null && tuple.Item2 is null && tuple.Item3 is null;
    }
}

namespace Finkit.ManicTime.Shared.Logging
{
    /// <summary>Writes the host's log lines to standard error.</summary>
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception) => Write("ERROR", exception.ToString());

        public static void WriteError(string message, params object[] args) => Write("ERROR", Format(message, args));

        public static void WriteInfo(string message, params object[] args) => Write("INFO", Format(message, args));

        public static void WriteDebug(Exception exception) => Write("DEBUG", exception.Message);

        /// <summary>Puts the arguments in the message's {Name} placeholders, in order; the rest follow it.</summary>
        private static string Format(string message, object[] args)
        {
            var used = 0;
            var text = Regex.Replace(message, @"\{\w+\}", m => used < args.Length ? args[used++]?.ToString() : m.Value);
            return used < args.Length ? text + " " + string.Join(", ", args.Skip(used)) : text;
        }

        private static void Write(string level, string text) => Console.Error.WriteLine($"[{level}] {text}");
    }
}

namespace Finkit.ManicTime.Common.Win32.COM
{
    using System.Dynamic;
    using System.Reflection;
    using System.Runtime.InteropServices;

    public static class MarshalEx
    {
        private const int MK_E_UNAVAILABLE = unchecked((int)0x800401E3);

        /// <summary>
        /// The running instance of the program registered under progId. No program registers one here, so
        /// this throws what Windows gives when the program is not running.
        /// </summary>
        public static object GetActiveObject(string progId)
        {
            throw new COMException($"Operation unavailable: {progId} is not running.", MK_E_UNAVAILABLE);
        }
    }

    /// <summary>Late-bound member access through reflection, as on a COM object.</summary>
    public static class ReflectionDynamicWrapperExtension
    {
        public static dynamic Dyn(this object target) => new ReflectionDynamicWrapper(target);

        public static dynamic AsDynamic(this object target) => new ReflectionDynamicWrapper(target);

        private class ReflectionDynamicWrapper : DynamicObject
        {
            private readonly object target;

            public ReflectionDynamicWrapper(object target)
            {
                this.target = target;
            }

            public override bool TryGetMember(GetMemberBinder binder, out object result)
            {
                result = target.GetType().InvokeMember(binder.Name, BindingFlags.GetProperty | BindingFlags.GetField, null, target, null);
                return true;
            }
        }
    }
}
