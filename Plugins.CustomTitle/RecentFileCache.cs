/*
 * Holds at most one resolved document for an application window, plus a counter of failed
 * jump-list lookups. GetOrClearFromCache returns the cached document while it stays valid for the
 * same window handle. Otherwise it discards the document and resets the counter.
 * CheckJumpListFileRetryExceeded, by default, drops the cache and counts one more failed attempt;
 * with false it only reads the counter.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    public class RecentFileCache
    {
        private const int MaxRetryCount = 46;

        private ActiveDocumentCache _cache;
        public int _retryCount = 0;

        public void Cache(ApplicationInfo applicationInfo, DocumentInfo documentInfo)
        {
            // Replaces any previous entry, capturing the current window handle for later validity
            // checks.
            _cache = new ActiveDocumentCache(applicationInfo, documentInfo, DocumentCacheOption.CacheWindowHandleChange);
        }

        public DocumentInfo? GetOrClearFromCache(ApplicationInfo applicationInfo)
        {
            if (_cache is null)
            {
                return null;
            }

            if (_cache.IsCacheValidFor(applicationInfo))
            {
                return _cache.Document;
            } else
            {
                _cache = null;
                _retryCount = 0;
                return null;
            }
        }

        public bool CheckJumpListFileRetryExceeded(bool incrementCounter = true)
        {
            if (incrementCounter)
            {
                _cache = null;
                ++_retryCount;
            }
            // Example: the 46th counted failure still returns false; the 47th returns true until a
            // cache invalidation resets the count.
            return _retryCount > MaxRetryCount;

        }

        internal class ActiveDocumentCache : DocumentCache
        {
            public IntPtr WindowHandle { get; set; }
            public ActiveDocumentCache(ApplicationInfo applicationInfo, DocumentInfo documentInfo, DocumentCacheOption option) : base(applicationInfo, documentInfo, option)
            {
                WindowHandle = applicationInfo.WindowHandle;
            }
            /// <summary>
            /// Valid only when the base cache reports itself up to date, the window handle is
            /// unchanged, and the base IsMatch accepts the application.
            /// </summary>
            public bool IsCacheValidFor(ApplicationInfo applicationInfo)
            {
                if (IsUpToDate())
                {
                    if (applicationInfo.WindowHandle.Equals(WindowHandle))
                    {
                        return IsMatch(applicationInfo);
                    }
                }
                return false;
            }
        }
    }
}
