/*
 * Maps a window of a Revu process to the document it shows. GetDocumentInfo pulls a title out of
 * the window title with one of two regex patterns, then makes sure the recent-files table for the
 * product's major version has been loaded from that version's Settings.ini through DocumentReader.
 * It then looks the title up by file name without extension. The tables and the settings file's
 * last write times are cached per version and rebuilt only when the write time changes. Errors are
 * logged and produce null rather than propagating.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.BluebeamRevu {
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.KeepEvenAfterDocumentClose)]
    public class BluebeamRevuRetriever : DocumentRetreiverBase {
        /// <summary>
        /// Both dictionaries are keyed by product major version, so installs of different versions
        /// keep separate recent-file tables.
        /// </summary>
        private readonly Dictionary<int, DateTime> filesLastWriteTime = new Dictionary<int, DateTime>();
        private readonly Dictionary<int, ReadOnlyDictionary<string, CachedDocument>> filesByVersion = new Dictionary<int, ReadOnlyDictionary<string, CachedDocument>>();

        private static string GetDocumentTitle(string windowTitle) {
            if (string.IsNullOrEmpty(windowTitle)) {
                return null;
            }

            // The second pattern is tried only when the first yields no title.
            string documentTitle = GetDocumentTitle("userWithParenthesesRegex", ref windowTitle);
            if (documentTitle is null) {
                documentTitle = GetDocumentTitle("user@emailRegex", ref windowTitle);
            }

            return documentTitle;
        }

        protected override bool CheckForProcess(ApplicationInfo application) {
            string processName = application.ProcessName;
            if (processName is null) {
                return false;
            }

            // A null process name cannot match, so it is rejected before the case-insensitive
            // comparison.
            return processName.IsAnyOfIgnoringCase("Revu.exe", "brconnect.exe");
        }

        private static string GetDocumentTitle(string regexPattern, ref string windowTitle) {
            Match match;

            try {
                match = Regex.Match(windowTitle, regexPattern);
            }
            catch (Exception e) {
                // A pattern that throws is logged and treated as no match, so the caller can still
                // try the other pattern.
                ApplicationLog.WriteError(e);

                return null;
            }

            if (!match.Success && match.Groups.Count < 2) {
                return null;
            }

            // Group 0 is the whole match, so skipping it leaves only capture groups; the first of
            // them, trimmed, is the title, or null if there is none.
            IEnumerable<Group> groups = match.Groups.Cast<Group>().Skip(1);

            return groups.Select(g => g.ToString().Trim()).FirstOrDefault();
        }

        private void UpdateRecentFilesIfNeeded(int version) {
            FileInfo file = new FileInfo(GetSettingsFile(version));

            if (!file.Exists) {
                // The empty table is stored only on the first miss, so a missing file is logged
                // once per version and later lookups find nothing without retrying.
                if (!filesByVersion.ContainsKey(version)) {
                    ApplicationLog.WriteError("SettingsParserRevu: File does not exist: " + file.FullName + ".", Array.Empty<object>());
                    filesByVersion.Add(version, ReadOnlyDictionary<string, CachedDocument>.Empty);
                }

                return;
            }

            // GetValueOrDefault gives default(DateTime) for an unseen version, so the table is
            // rebuilt unless one is cached and the file's write time is unchanged.
            if (filesByVersion.GetValueOrDefault(version) is not null && file.LastWriteTimeUtc == filesLastWriteTime.GetValueOrDefault(version)) {
                return;
            }

            // Entries are keyed by file name without extension, and the most recently opened entry
            // wins. For example, two "plan.pdf" entries in different folders both map to key
            // "plan", which keeps whichever has the later FileOpenTime.
            filesByVersion[version] = GetRecentFiles(file).
                                      Select(rf => new { name = Path.GetFileNameWithoutExtension(rf.FileName), rf }).
                                      GroupBy(d => d.name).
                                      Select(d => d.OrderByDescending(g => g.rf.FileOpenTime).First()).
                                      ToReadOnlyDictionary(g => g.name, g => g.rf);

            filesLastWriteTime[version] = file.LastWriteTimeUtc;
        }

        private CachedDocument[] GetRecentFiles(FileInfo file) {
            try {
                using (FileStream fs = file.OpenRead()) {
                    using (BinaryReader r = new BinaryReader(fs, Encoding.UTF8)) {
                        return DocumentReader.ReadDocuments(r);
                    }
                }
            }
            catch (Exception e) {
                ApplicationLog.WriteError("Error reading Revu " + file.FullName + ".\nError: ", e);

                // A read or parse failure yields an empty array, so the version gets an empty
                // table until the file changes.
                return new CachedDocument[0];
            }
        }

        protected override DocumentInfo GetDocumentInfo(ApplicationInfo application) {
            // The settings file path depends on the major version, so without it there is nothing
            // to look up.
            if (application.ProductMajorPart is null) {
                return null;
            }

            try {
                string documentTitle = GetDocumentTitle(application.WindowTitle);

                if (documentTitle is null) {
                    return null;
                }

                UpdateRecentFilesIfNeeded(application.ProductMajorPart.Value);

                // A trailing '+' is stripped before lookup, so a title "plan+" finds the entry
                // stored under "plan".
                CachedDocument recentFile = filesByVersion.GetValueOrDefault(application.ProductMajorPart.Value)?.GetValueOrDefault(documentTitle.TrimEnd('+'));

                if (recentFile is null) {
                    ApplicationLog.WriteInfo("Document title: " + documentTitle + ".", Array.Empty<object>());
                    return null;
                }

                return MakeDocumentInfo(recentFile);
            }
            catch (Exception e) {
                ApplicationLog.WriteError(e);
                return null;
            }
        }

        private DocumentInfo MakeDocumentInfo(CachedDocument recentFile) {
            return new DocumentInfo() {
                                          DocumentGroupName = recentFile.FileName,
                                          DocumentName = Path.Combine(recentFile.Folder, recentFile.FileName),
                                          DocumentType = "Revu"
                                      };
        }

        private string GetSettingsFile(int version) {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            // For version 20 this gives "<AppData>\Bluebeam/Revu/20\Settings.ini" under the
            // roaming application data folder.
            return Path.Combine(Path.Combine(appData, "Bluebeam/Revu/" + version), "Settings.ini");
        }
    }
}
