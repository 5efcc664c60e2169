/*
 * Finds the recent file whose name matches a window title by reading Windows jump-list files
 * (*.automaticDestinations-ms) from the user's AutomaticDestinations folder.
 * GetRecentFilePathDocument first searches the list it last used for the process's main window,
 * then falls back to all lists. ReadFiles keeps a dictionary of parsed lists keyed by app id. It
 * re-parses a file only when its write time is newer than the stored one, and drops lists older
 * than 14 days. The LRU cache remembers, per window handle, which list key gave the last hit.
 * SetIsEnabled(true) registers code-page encodings once before lists are read.
 */
using System.Diagnostics;
using System.Text;
using Finkit.ManicTime.Shared;
using ManicTime.Api.Shared.Integration;

namespace Plugins.CustomTitle
{
    public class JumpListRecentFileRetriever
    {
        /// <summary>
        /// Age limit for jump lists: files last written before today's midnight minus this span are
        /// not read, and stored lists older than it are removed.
        /// </summary>
        private readonly TimeSpan _timeRange = TimeSpan.FromDays(14);
        private readonly TimeSpan _minCacheTimeRange = TimeSpan.FromHours(14);
        /// <summary>
        /// Jump-list files whose name without extension equals one of these are excluded by
        /// IsRecentEnough.
        /// </summary>
        private readonly string[] _ignoredFileIdentifiers = { "5f7b5f1e01b83767", "59297147ad197dc6" };
        /// <summary>
        /// Parsed jump lists keyed by app id, each with the file write time it was loaded from;
        /// ReadFiles compares against that time to skip unchanged files.
        /// </summary>
        private readonly Dictionary<string, AutomaticDestinationWithTimestamp> _automaticDestinations = new Dictionary<string, AutomaticDestinationWithTimestamp>();
        /// <summary>
        /// Maps a main window handle to the app id key of the jump list that last gave a match for
        /// it.
        /// </summary>
        private readonly LruCache<int, string> _recentFilesCache = new LruCache<int, string>(30, TimeSpan.FromHours(12));
        private readonly object _lock = new object();
        /// <summary>
        /// Guarded by _lock so encoding registration runs once even if SetIsEnabled(true) is called
        /// repeatedly or concurrently.
        /// </summary>
        private bool _inited;

        public bool IsEnabled { get; private set; }

        public void SetIsEnabled(bool enabled)
        {
            IsEnabled = enabled;
            
            if (enabled)
            {
                Init();
            }
        }

        /// <summary>
        /// The path of the newest recent file whose name matches groupName, looked up in the jump list
        /// last found for the process's main window first, then in every list. The lookup is past its
        /// retries when it found nothing (the caller counts those tries) or a file used within
        /// _minCacheTimeRange; an older file may still give way to the one just opened, so that one is
        /// looked up again.
        /// </summary>
        public (string? RecentFilePath, bool IsRetryCountExceeded) GetRecentFilePathDocument(string groupName, int processId)
        {
            // A process without a main window gives handle 0, so all such processes share one
            // cache slot.
            var processMainWindowHandle = Process.GetProcessById(processId).MainWindowHandle.ToInt32();
            var automaticDestination = ReadFromCacheOrNull(processMainWindowHandle);

            var recentFileEntry = automaticDestination != null
                ? ReadRecentFileEntry(automaticDestination, groupName)
                : ReadRecentFileEntry(groupName);
            if (recentFileEntry.IsNull())
            {
                return (null, true);
            }

            // The first tuple slot holds the matching list's app id, so the next call for this
            // window starts with that list alone.
            _recentFilesCache[processMainWindowHandle] = recentFileEntry.RecentFilesItem;

            // Example: a file modified 2 hours ago is within 14 hours, giving true; one modified 3
            // days ago gives false. A null ModTime makes the lifted comparison false.
            return (recentFileEntry.CustomDestination, recentFileEntry.ModTime > DateTimeOffset.Now.Subtract(_minCacheTimeRange));
        }

        private (string RecentFilesItem, string CustomDestination, DateTimeOffset? ModTime) ReadRecentFileEntry(string titleContains)
        {
            // With no argument, every recent-enough jump-list file is scanned and refreshed before
            // searching.
            ReadFiles();
            
            return ReadRecentFileEntryIntern(titleContains, _automaticDestinations.Values.ToArray());
        }

        private (string RecentFilesItem, string CustomDestination, DateTimeOffset? ModTime) ReadRecentFileEntry(AutomaticDestinationWithTimestamp automaticDestination, string appName)
        {
            // Refreshes only this list's source file, so a hit costs reading one file instead of
            // the whole folder.
            ReadFiles(automaticDestination);

            var result = ReadRecentFileEntryIntern(appName, automaticDestination);
            if (!result.IsNull())
            {
                return result;
            }
            
            // No match in the cached list, so a full scan of every list follows.
            return ReadRecentFileEntry(appName);
        }

        private AutomaticDestinationWithTimestamp? ReadFromCacheOrNull(int processMainWindowHandle)
        {
            // Nothing cached for the handle, or a key whose list has since been removed as
            // outdated, yields null and sends the caller to a full scan.
            var adKey = _recentFilesCache.GetValueOrDefault(processMainWindowHandle);
            if (adKey == null)
            {
                return null;
            }
            
            return _automaticDestinations.GetValueOrDefault(adKey);
        }
        
        private (string RecentFilesItem, string CustomDestination, DateTimeOffset? ModTime) ReadRecentFileEntryIntern(string titleContains, params AutomaticDestinationWithTimestamp[] destinations)
        {
            // The case-insensitive substring test on the full path is only a coarse prefilter.
            // Candidates are sorted newest first by LastModified, and the first whose file name
            // passes IsPathMatch wins. ToArray materializes the sorted sequence before that final
            // test.
            var newestEntry = destinations
                .SelectMany(x => x.AutomaticDestination.DestListEntries.Select(y => new
                {
                    ClickedItem = y,
                    x.AutomaticDestination.AppId.AppId
                }))
                .Where(x => x.ClickedItem.Path.Contains(titleContains, StringComparison.CurrentCultureIgnoreCase))
                .Select(x =>
                {
                    try
                    {
                        return new
                        {
                            RecentFilePath = x.ClickedItem.Path,
                            RecentFileName = Path.GetFileName(x.ClickedItem.Path),
                            RecentFileTimestamp = x.ClickedItem.LastModified,
                            x.AppId
                        };
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                })
                .Where(x => x != null)
                .OrderByDescending(x => x!.RecentFileTimestamp)
                .ToArray()
                .FirstOrDefault(x => IsPathMatch(x!.RecentFileName, titleContains));

            return (newestEntry?.AppId, newestEntry?.RecentFilePath, newestEntry?.RecentFileTimestamp);
        }

        /// <summary>
        /// Parses only files that are new or were written after the stored timestamp, then purges
        /// stored lists that have aged past _timeRange.
        /// </summary>
        private void ReadFiles(AutomaticDestinationWithTimestamp? jumpListMatchingProcessWindowHandle = null)
        {
            var items = GetJumpListFiles(jumpListMatchingProcessWindowHandle?.AutomaticDestination.SourceFile);
            foreach (var item in items)
            {
                var existingItem = _automaticDestinations.GetValueOrDefault(item.AppId);

                if (existingItem != null)
                {
                    // An equal timestamp means the file is unchanged since it was parsed, so it is
                    // not loaded again.
                    if (item.LastAccessed <= existingItem.Timestamp)
                    {
                        continue;
                    }
                }

                var jumpList = JumpList.JumpList.LoadAutoJumplist(item.FilePath);
                _automaticDestinations[item.AppId] = new AutomaticDestinationWithTimestamp(jumpList, item.LastAccessed);               
            }

            // Keys are collected into an array first, because removing from a dictionary while
            // enumerating its values would throw.
            var outdatedKeys = _automaticDestinations.Values.Where(IsOutdated).Select(x => x.AutomaticDestination.AppId.AppId).ToArray();
            foreach (var outdatedKey in outdatedKeys)
            {
                _automaticDestinations.Remove(outdatedKey);
            }
        }

        private RecentFileRecord[] GetJumpListFiles(string? sourceFile = null)
        {
            // Get latest jump *.automaticDestinations-ms file of application
            if (sourceFile != null)
            {
                var fileInfo = new FileInfo(sourceFile);

                // The single-file path skips the IsRecentEnough filter, so a cached list is
                // refreshed regardless of age or ignored id.
                return new[]
                {
                    RecentFileRecord.Create(sourceFile, fileInfo.LastWriteTime)
                };
            }

            var jumpListFiles = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft\\Windows\\Recent\\AutomaticDestinations")).GetFiles("*.automaticDestinations-ms");
            // Each file's app id is its name without extension; only files passing IsRecentEnough
            // are returned.
            return jumpListFiles.Select(x => RecentFileRecord.Create(x.FullName, x.LastWriteTime)).Where(IsRecentEnough).ToArray();
        }

        /// <summary>
        /// Ensures encoding providers are registered.
        /// Important since the 'new' Visual Studio solution file uses UTF-8 without a IE-recognized preamble.
        /// This does not seem to be a bug in Windows, most other programs have the same trouble loading the file.
        /// </summary>
        private void Init()
        {
            lock (_lock)
            {
                if (_inited)
                {
                    return;
                }
                // Adds legacy code pages such as Windows-1252 that .NET Core does not provide by
                // default.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                _inited = true;
            }
        }

        /// <summary>
        /// Example: on the 15th the cutoff is midnight of the 1st, so a list written on the 31st of
        /// the previous month is removed.
        /// </summary>
        private bool IsOutdated(AutomaticDestinationWithTimestamp x) => x.Timestamp < DateTime.Today.Subtract(_timeRange);

        /// <summary>
        /// Matches when fileName equals folderMaybe, or equals it plus exactly one backslash
        /// segment (&amp;&amp; binds tighter than ||). Example: "proj" against "proj" gives an
        /// empty rest, so true. "proj\src" has rest "\src" with one backslash, so true. "proj\a\b"
        /// fails, as does "proj.txt", whose rest ".txt" lacks a leading backslash.
        /// </summary>
        internal static bool IsPathMatch(string fileName, string folderMaybe)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return false;
            }

            if (fileName.StartsWith(folderMaybe, StringComparison.CurrentCultureIgnoreCase))
            {
                var rest = fileName.Substring(folderMaybe.Length);
                
                if (rest.StartsWith(@"\") && rest.LastIndexOf('\\') == rest.IndexOf('\\') || rest == string.Empty)
                {
                    return true;
                }
            }
            
            return false;
        }

        /// <summary>
        /// Determines whether the input item passes through the application's filtering rules.
        /// Check if file Identifier is in ignored file names collection, not to take in the consideration.
        /// </summary>
        private bool IsRecentEnough(RecentFileRecord recentFileRecord)
        {
            // Strictly newer than the cutoff; a file written exactly at the cutoff is excluded.
            return recentFileRecord.LastAccessed > DateTime.Today.Subtract(_timeRange)
                   && _ignoredFileIdentifiers.Contains(recentFileRecord.AppId) == false;
        }

        internal class RecentFileRecord
        {
            public string FilePath { get; }
            public string AppId { get; }
            public DateTime LastAccessed { get; }

            public RecentFileRecord(string filePath, string appId, DateTime lastAccessed)
            {
                FilePath = filePath;
                AppId = appId;
                LastAccessed = lastAccessed;
            }

            public static RecentFileRecord Create(string filePath, DateTime lastModifyTimestamp)
            {
                // Example: "abc.automaticDestinations-ms" gives app id "abc", the key used for
                // _automaticDestinations.
                var appId = Path.GetFileNameWithoutExtension(filePath);
                return new RecentFileRecord(filePath, appId, lastModifyTimestamp);
            }
        }
    }
}
