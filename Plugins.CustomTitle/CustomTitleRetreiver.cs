/*
 * Derives a document group and name for a tracked window by matching its process name and window
 * title against tab-separated rules read from a local and a common rules file. The rules load
 * lazily on the first GetDocument call, local rules first, and stay in memory until the local
 * file's watcher reports a change, which nulls them so the next call rereads both files.
 * GetDocument holds one lock that it shares with the change handler and Dispose, and checks a
 * per-application result cache before any rule runs. When jump-list lookup is enabled, a recent
 * file path is preferred over the regex-derived document name.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using JumpList;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    [DocumentRetreiver(DocumentCacheOption = default(DocumentCacheOption), CallOrder = 11)]
    public class CustomTitleRetreiver : IDocumentRetreiver, IDisposable
    {
        private readonly string _commonRulesDir;
        private readonly string _localRulesDir;
        private readonly object _rulesLock;
        private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
        private readonly RecentFileCache _recentFileCache;

        private CustomTitleFileWatcher _customTitleFileWatcher;

        private string _localRulesFilePath;
        /// <summary>
        /// Resolving the path the first time also starts the watcher on the local file; the field
        /// is assigned before WatchRulesFileChanges runs, so that method's own read of this
        /// property gets the stored path instead of recursing.
        /// </summary>
        private string LocalRulesFilePath
        {
            get
            {
                if (_localRulesFilePath == null)
                {
                    _localRulesFilePath = GetLocalRulesFilePath();
                    WatchRulesFileChanges();
                }
                return _localRulesFilePath;
            }
        }

        private string _commonRulesFilePath;
        private string CommonRulesFilePath
        {
            get
            {
                if (_commonRulesFilePath == null)
                {
                    _commonRulesFilePath = GetCommonRulesFilePath();
                }
                return _commonRulesFilePath;
            }
        }

        private Rule[] _customTitleRules;
        /// <summary>
        /// Local rules come first, so they win when both files hold a rule for the same process.
        /// Rule does not override equality, so Union keeps every parsed rule. Reading never yields
        /// null, because errors yield an empty array, so a failed read stays in place until the
        /// local file changes.
        /// </summary>
        private Rule[] CustomTitleRules
        {
            get
            {
                if (_customTitleRules == null)
                {
                    _customTitleRules = ReadCustomTitleRulesFile(LocalRulesFilePath)
                        .Union(ReadCustomTitleRulesFile(CommonRulesFilePath))
                        .ToArray();
                }
                return _customTitleRules;
            }
        }

        /// <summary>
        /// Both rule files use the same file name; only the directory differs.
        /// </summary>
        public string GetCommonRulesFilePath()
        {
            return Path.Combine(_commonRulesDir, ".ManicTime (open)_CustomTitle.csv");
        }

        public string GetLocalRulesFilePath()
        {
            return Path.Combine(_localRulesDir, ".ManicTime (open)_CustomTitle.csv");
        }

        public CustomTitleRetreiver(string commonRulesDir, string localRulesDir, JumpListRecentFileRetriever jumpListRecentFileRetriever)
        {
            _commonRulesDir = commonRulesDir;
            _localRulesDir = localRulesDir;
            _rulesLock = new object();
            _jumpListRecentFileRetriever = jumpListRecentFileRetriever;
            _recentFileCache = new RecentFileCache();
        }

        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            lock (_rulesLock)
            {
                if (CustomTitleRules == null)
                {
                    return null;
                }

                var cachedDocument = _recentFileCache.GetOrClearFromCache(application);
                if (cachedDocument != null)
                {
                    return cachedDocument;
                }

                // Only rules whose process name matches, ignoring case, are tried, in order, and
                // the first one that produces a non-empty group name decides the result.
                using (var enumerator = CustomTitleRules
                    .Where(x => string.Equals(application.ProcessName, x.ProcessName, StringComparison.OrdinalIgnoreCase))
                    .GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        var rule = enumerator.Current;

                        string groupName = string.Empty;
                        // With a title replacement, the group name is the whole title rewritten by
                        // that replacement, and a title the regex does not match skips the rule.
                        if (rule.TitleReplacement != null)
                        {
                            if (!TryGetName(application.WindowTitle, rule.TitleRegex, rule.TitleReplacement, out var g))
                            {
                                continue;
                            }

                            groupName = g;
                        }
                        else
                        {
                            // Without one, the group name is the first capture group that is
                            // non-empty after trimming; a failed match, or a regex with no capture
                            // groups, leaves it empty so the rule is skipped further down.
                            var groupMatch = Regex.Match(application.WindowTitle, rule.TitleRegex);

                            if (groupMatch.Success && groupMatch.Groups.Count >= 2)
                            {
                                // get group name from first capture group that matches something
                                for (var i = 1; i < groupMatch.Groups.Count; i++)
                                {
                                    groupName = groupMatch.Groups[i].ToString().Trim();
                                    if (!string.IsNullOrEmpty(groupName))
                                    {
                                        break;
                                    }
                                }
                            }
                        }

                        string documentName;
                        // With no document regex, the document name repeats the group name.
                        if (rule.DocumentRegex == null)
                        {
                            documentName = groupName;
                        }
                        else if (rule.DocumentReplacement != null)
                        {
                            // A document regex with a replacement that finds no match skips the
                            // whole rule, while one without a replacement that does not match only
                            // leaves the document name empty.
                            if (!TryGetName(application.WindowTitle, rule.DocumentRegex, rule.DocumentReplacement, out var d))
                            {
                                continue;
                            }

                            documentName = d;
                        }
                        else
                        {
                            var documentMatch = Regex.Match(application.WindowTitle, rule.DocumentRegex);

                            documentName = string.Empty;
                            if (documentMatch.Success && documentMatch.Groups.Count >= 2)
                            {
                                // get document name from first capture group that matches something
                                for (var i = 1; i < documentMatch.Groups.Count; i++)
                                {
                                    documentName = documentMatch.Groups[i].ToString().Trim();
                                    if (!string.IsNullOrEmpty(documentName))
                                    {
                                        break;
                                    }
                                }
                            }
                        }

                        // Checked only after the document name is built, so an empty group name
                        // skips the rule even when a document name was found.
                        if (string.IsNullOrEmpty(groupName))
                        {
                            continue;
                        }

                        DocumentInfo result;
                        // When jump lists are enabled, a recent file path found for the group
                        // replaces the regex document name.
                        if (_jumpListRecentFileRetriever.IsEnabled)
                        {
                            var (recentFilePath, isRetryCountExceeded) = _jumpListRecentFileRetriever.GetRecentFilePathDocument(
                                groupName,
                                application.ProcessId!.Value);

                            result = new DocumentInfo
                            {
                                DocumentGroupName = groupName,
                                DocumentName = recentFilePath ?? documentName,
                                DocumentType = "custom_rule",
                            };

                            // The result is cached only once the jump-list retries are used up and
                            // either a path was found or the cache's own retry check, which
                            // increments its counter, returns true; otherwise it stays uncached so
                            // the next call asks the jump list again.
                            if (isRetryCountExceeded && (recentFilePath != null || _recentFileCache.CheckJumpListFileRetryExceeded(incrementCounter: true)))
                            {
                                _recentFileCache.Cache(application, result); // cache the result
                            }
                        }
                        else
                        {
                            result = new DocumentInfo
                            {
                                DocumentGroupName = groupName,
                                DocumentName = documentName,
                                DocumentType = "custom_rule",
                            };

                            _recentFileCache.Cache(application, result); // cache the result
                        }

                        return result;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Matches are counted in the evaluator because Regex.Replace returns the title unchanged
        /// when nothing matches. The name is the full title with each match replaced, so unmatched
        /// text stays: title "a - b", regex " - (.*)" and replacement "$1" give "ab".
        /// </summary>
        private bool TryGetName(string windowTitle, string regex, string replace, out string name)
        {
            var counter = 0;
            name = Regex.Replace(windowTitle, regex, match =>
            {
                counter++;
                return match.Result(replace);
            });

            return counter > 0;
        }

        public void Dispose()
        {
            // Takes the rules lock so the watcher is not torn down while GetDocument is running.
            lock (_rulesLock)
            {
                StopWatchingRulesFile();
            }
        }

        private void WatchRulesFileChanges()
        {
            try
            {
                // Drops any earlier watcher and its handler before a new one is created.
                StopWatchingRulesFile();

                _customTitleFileWatcher = new CustomTitleFileWatcher(LocalRulesFilePath);
                _customTitleFileWatcher.Changed += RulesFile_Changed;
                _customTitleFileWatcher.Start();
            }
            catch (Exception ex)
            {
                // A watcher that fails to start is only logged; since the path is already stored,
                // this method is not called again, and the loaded rules then stay as they are.
                ApplicationLog.WriteError(ex);
            }
        }

        private void StopWatchingRulesFile()
        {
            if (_customTitleFileWatcher != null)
            {
                _customTitleFileWatcher.Stop();
                _customTitleFileWatcher.Changed -= RulesFile_Changed;
                _customTitleFileWatcher = null;
            }
        }

        private void RulesFile_Changed(object sender, EventArgs e)
        {
            lock (_rulesLock)
            {
                // Only nulls the rules; the reload happens lazily in the next GetDocument, and the
                // shared lock keeps this from clearing them while a call is matching.
                _customTitleRules = null; // reset rules
            }
        }

        /// <summary>
        /// A missing file leaves content empty and yields no rules; any read or parse error is
        /// logged and yields an empty array for that file alone.
        /// </summary>
        private static Rule[] ReadCustomTitleRulesFile(string filePath)
        {
            try
            {
                var content = string.Empty;
                IOHelper.PerformIOActionWithRetry(() =>
                {
                    if (File.Exists(filePath))
                    {
                        content = File.ReadAllText(filePath, Encoding.UTF8);
                    }
                });

                // Lines are split on Environment.NewLine, and blank lines are dropped.
                var lines = content.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                // Lines starting with # are comments, and a line counts as a rule only if it has a
                // tab after its first character.
                return lines
                    .Where(x => !x.StartsWith("#") && x.IndexOfAny(new[] { '\t' }) > 0)
                    .Select(x =>
                    {
                        // Columns are process name and title regex, then an optional document
                        // regex, title replacement and document replacement.
                        var line = x.Split('\t');
                        return new Rule
                        {
                            ProcessName = line[0].Trim(),
                            TitleRegex = line[1].Trim(),
                            DocumentRegex = GetRuleArgument(line, 2),
                            TitleReplacement = GetRuleArgument(line, 3),
                            DocumentReplacement = GetRuleArgument(line, 4),
                        };
                    })
                    .ToArray();
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
                return new Rule[] { }; // reset rules if we encounter problems reading them to memory
            }
        }

        /// <summary>
        /// Returns null for a column that is absent or blank after trimming, so an empty column
        /// acts like a missing one; GetDocument tests these nulls to choose between capture groups
        /// and replacements.
        /// </summary>
        internal static string GetRuleArgument(string[] array, int index)
        {
            if (array.Length <= index)
            {
                return null;
            }

            var value = array[index]?.Trim();
            if (value != null && !string.IsNullOrEmpty(value))
            {
                return value;
            }

            return null;
        }

        /// <summary>
        /// One parsed line of a rules file; the optional fields are null when their column is
        /// absent or blank.
        /// </summary>
        private class Rule
        {
            public string ProcessName { get; set; }
            public string TitleRegex { get; set; }
            public string DocumentRegex { get; set; }
            public string TitleReplacement { get; set; }
            public string DocumentReplacement { get; set; }
        }
    }
}
