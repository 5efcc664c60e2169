/*
 * Reads appointments from a running or newly started Outlook instance through late-bound COM calls
 * and turns them into timeline activities, and lists the calendar folders a user can pick from.
 * GetEvents first builds one group per Outlook category. Then, for each requested calendar, it
 * restricts the items to the date range, walks them with GetFirst and GetNext, and clips each
 * appointment to the range before adding an activity. GetAllCalendarFolders walks the folder tree
 * recursively through addCalendarFolders. Every COM call goes through getProperty, and the COM
 * objects it obtains are released with Marshal.ReleaseComObject once they are used.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Plugins.Groups;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    ///     Class for processing Outlook Calendar entries
    /// </summary>
    public static class OutlookCalendarImporter
    {
        /// <summary>
        ///     Gets the events.
        /// </summary>
        /// <param name="outlookCalendars">Outlook calendars</param>
        /// <param name="useCategories">useCategories</param>
        /// <param name="getNewGroup">Function for creating new groups</param>
        /// <param name="getNewActivity">Function for creating new activity</param>
        /// <param name="from">Start of date range to get events from</param>
        /// <param name="to">End of date range to get events from</param>
        /// <param name="dayStartShift">Current dayStartShift</param>
        /// <returns>Computed events</returns>
        public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            // Declared outside the try so the finally block can release it whichever path produced
            // it, including when a later step throws.
            dynamic outlook = null;
            try
            {
                // Attaching falls back in two stages. A FileNotFoundException whose message
                // matches the expected text is logged and the attach is retried once. A
                // COMException from either attempt is logged, and a new Outlook instance is
                // created from the ProgID instead.
                try
                {
                    try
                    {
                        outlook = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                    catch (System.IO.FileNotFoundException fnfe)
                    {
                        // Any other FileNotFoundException is rethrown unchanged and ends
                        // GetEvents.
                        if (!fnfe.Message.Contains(@"Retrieving the COM class factory for component with CLSID {64818D10-4F9B-11CF-86EA-00AA00B929E8} failed due to the following error"))
                        {
                            throw;
                        }
                        else
                        {
                            ApplicationLog.WriteError(fnfe);
                            outlook = MarshalEx.GetActiveObject("Outlook.Application");
                        }
                    }
                }
                catch (COMException comEx)
                {
                    ApplicationLog.WriteError(comEx);
                    outlook = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
                }

                // The session is needed later for GetFolderFromID, while the MAPI namespace from
                // GetNamespace serves the categories and the default folder.
                dynamic mySession = getProperty(outlook, "Session", BindingFlags.GetProperty);
                var list = new List<Activity>();
                var groups = new OutlookGroups();
                var myNameSpace = getProperty(outlook, "GetNamespace", BindingFlags.InvokeMethod, "MAPI");

                // Category lookup is optional: a COMException here is swallowed, keeping only the
                // groups added before the failure, so GetGroup falls back to each calendar's
                // default group.
                try
                {
                    var outlookCategories = (IEnumerable)getProperty(myNameSpace, "Categories", BindingFlags.GetProperty);
                    foreach (var outlookCategory in outlookCategories)
                    {
                        var newGroup = getNewGroup();

                        // An unknown color code throws ArgumentOutOfRangeException from
                        // MapOutlookColorToColor, which this catch does not handle. The category
                        // name fills DisplayName, DisplayKey and SourceId, and GetGroup later
                        // matches appointment categories against DisplayName.
                        newGroup.Color = OutlookGroups.MapOutlookColorToColor((int)getProperty(outlookCategory, "Color", BindingFlags.GetProperty));
                        newGroup.DisplayName = getProperty(outlookCategory, "Name", BindingFlags.GetProperty).ToString();
                        newGroup.DisplayKey = newGroup.DisplayName;
                        newGroup.SourceId = newGroup.DisplayName;
                        groups.Add(newGroup);
                    }

                    System.Runtime.InteropServices.Marshal.ReleaseComObject(outlookCategories);
                }
                catch (COMException)
                {
                }

                // Overlap filter for Restrict: an item matches when it starts no later than to and
                // ends no earlier than from. The dates are formatted with the current culture's
                // "g" pattern, which has no seconds, so the loop below checks the range again
                // against exact values.
                string listFilter = "[Start] <= '" + to.ToString("g") + "' AND [End] >= '" + from.ToString("g") + "'";

                foreach (OutlookCalendar calendar in outlookCalendars)
                {
                    dynamic calendarFolder;
                    // A null OutlookCalendarId selects the namespace's default folder for argument
                    // 9; otherwise the folder is looked up by entry ID through the session.
                    if (calendar.OutlookCalendarId == null)
                    {
                        calendarFolder = getProperty(myNameSpace, "GetDefaultFolder", BindingFlags.InvokeMethod, 9);
                    }
                    else
                    {
                        calendarFolder = getProperty(mySession, "GetFolderFromID", BindingFlags.InvokeMethod, calendar.OutlookCalendarId);
                    }

                    dynamic calendarItems = getProperty(calendarFolder, "Items", BindingFlags.InvokeMethod, null);

                    // Subject-based groups are rebuilt for each calendar, so the same subject in
                    // two calendars yields two separate group objects.
                    Dictionary<string, Group> groupsDictionary = new Dictionary<string, Group>();
                    // Each calendar gets its own fallback group that carries its name, color and
                    // ID. SetDefaultGroup swaps out the previous calendar's default in the shared
                    // list before any items are read.
                    Group outlookCalGroup = getNewGroup();
                    outlookCalGroup.Color = calendar.Color;
                    outlookCalGroup.DisplayName = calendar.Name;
                    outlookCalGroup.DisplayKey = outlookCalGroup.DisplayName;
                    outlookCalGroup.SourceId = calendar.OutlookCalendarId;

                    groups.SetDefaultGroup(outlookCalGroup);

                    // Sort (ascending on Start) and IncludeRecurrences are set on Items before
                    // Restrict is called, so the restricted collection is built with both settings
                    // in place.
                    getProperty(calendarItems, "Sort", BindingFlags.InvokeMethod, "[Start]", false);
                    getProperty(calendarItems, "IncludeRecurrences", BindingFlags.SetProperty, true);
                    dynamic restrictedItems = getProperty(calendarItems, "Restrict", BindingFlags.InvokeMethod, listFilter);
                    // GetFirst returns null for an empty result, and in that case the loop body
                    // never runs.
                    dynamic currAppt = getProperty(restrictedItems, "GetFirst", BindingFlags.InvokeMethod, null);

                    // Items are walked with GetFirst and GetNext on the restricted collection.
                    // The loop stops when GetNext returns null.
                    while (currAppt != null)
                    {
                        DateTime apptStart = (DateTime)getProperty(currAppt, "Start", BindingFlags.GetProperty);
                        DateTime apptEnd = (DateTime)getProperty(currAppt, "End", BindingFlags.GetProperty);
                        bool isAllDay = (bool)getProperty(currAppt, "AllDayEvent", BindingFlags.GetProperty);

                        // Timed appointments must overlap the range and have a positive length, so
                        // zero-length ones are skipped. All-day appointments pass only when their
                        // unshifted start is at or before the start date derived from from and
                        // dayStartShift.
                        if (!isAllDay && apptStart <= to && apptEnd >= from && apptStart < apptEnd
                            || isAllDay && DateTimeHelper.FromUnshiftedDateTime(apptStart) <= DayStartShiftAppSettingsExtensions.AsStartDate(from, dayStartShift))
                        {
                            var displayName = getProperty(currAppt, "Subject", BindingFlags.GetProperty).ToString();
                            var location = getProperty(currAppt, "Location", BindingFlags.GetProperty).ToString();
                            var entryId = getProperty(currAppt, "EntryID", BindingFlags.GetProperty).ToString();
                            var body = getProperty(currAppt, "Body", BindingFlags.GetProperty).ToString();
                            var activity = getNewActivity();

                            // The location is appended in parentheses when present; for example,
                            // subject "Standup" with location "Room 2" gives "Standup (Room 2)".
                            activity.DisplayName = displayName + (!string.IsNullOrEmpty(location) ? " (" + location + ")" : string.Empty);
                            activity.SourceId = entryId;

                            string categories = getProperty(currAppt, "Categories", BindingFlags.GetProperty).ToString();

                            // With categories on, the first listed category picks the group.
                            // Otherwise one group is made per subject, matched case-insensitively
                            // through the lowercased key, and the casing of the first subject seen
                            // becomes the group name.
                            if (useCategories)
                            {
                                activity.Group = groups.GetGroup(categories);
                            }
                            else
                            {
                                if (!groupsDictionary.ContainsKey(displayName.ToLower()))
                                {
                                    var g = getNewGroup();

                                    g.DisplayName = displayName;
                                    g.DisplayKey = g.DisplayName;
                                    g.Color = RandomColorGenerator.GetRandomColor(displayName);
                                    g.SourceId = displayName;

                                    groupsDictionary.Add(displayName.ToLower(), g);
                                }

                                activity.Group = groupsDictionary[displayName.ToLower()];
                            }

                            // With a location, this is "Location: X", followed by a newline and
                            // the body when the body is non-empty; without a location it is the
                            // body alone.
                            activity.AdditionalData = !string.IsNullOrEmpty(location) ? "Location: " + location + (!string.IsNullOrEmpty(body) ? System.Environment.NewLine + body : string.Empty) : body;

                            // All-day entries span the whole requested range and are marked
                            // inactive. Timed entries are clipped to the range; for example, a
                            // 09:00–11:00 meeting with from at 10:00 gives 10:00–11:00.
                            if (isAllDay)
                            {
                                activity.StartTime = from;
                                activity.EndTime = to;
                                activity.IsActive = false;
                            }
                            else
                            {
                                activity.StartTime = from > apptStart ? from : apptStart;
                                activity.EndTime = to < apptEnd ? to : apptEnd;
                            }

                            list.Add(activity);
                        }

                        // Each appointment's COM reference is released before GetNext fetches the
                        // next one, so only one is held at a time.
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(currAppt);
                        currAppt = getProperty(restrictedItems, "GetNext", BindingFlags.InvokeMethod, null);
                    }

                    // These are released after the walk and in reverse order of acquisition: the
                    // restricted view, then the items, then the folder.
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(restrictedItems);
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(calendarItems);
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(calendarFolder);
                }

                System.Runtime.InteropServices.Marshal.ReleaseComObject(myNameSpace);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(mySession);

                return list.ToArray();
            }
            finally
            {
                // outlook stays null if every attach and create attempt threw, so there is nothing
                // to release.
                if (outlook != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(outlook);
                }
            }
        }

        /// <summary>
        ///     Gets all calendar folders.
        /// </summary>
        public static List<OutlookCalendarFolder> GetAllCalendarFolders()
        {
            dynamic outlook = null;
            try
            {
                // Unlike GetEvents, this always creates an instance from the ProgID instead of
                // attaching first. The walk then starts at the session's top-level folders, with
                // an empty parent path at depth 0.
                outlook = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
                dynamic session = getProperty(outlook, "Session", BindingFlags.GetProperty);
                dynamic folders = getProperty(session, "Folders", BindingFlags.GetProperty);
                var results = new List<OutlookCalendarFolder>();
                addCalendarFolders(results, "", folders, 0);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(session);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(folders);
                return results;
            }
            finally
            {
                if (outlook != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(outlook);
                }
            }
        }

        /// <summary>
        /// Adds the calendar folders.
        /// </summary>
        /// <param name="calendars">The calendars.</param>
        /// <param name="parentFolderName">Name of the parent folder.</param>
        /// <param name="folders">The folders.</param>
        /// <param name="depth">The depth.</param>
        private static void addCalendarFolders(List<OutlookCalendarFolder> calendars, string parentFolderName, dynamic folders, int depth)
        {
            // Walks one Folders collection with GetFirst and GetNext and adds each folder whose
            // DefaultItemType is 1 under a slash-joined path, such as "Mailbox/Calendar/Team".
            dynamic folder = getProperty(folders, "GetFirst", BindingFlags.InvokeMethod, null);
            while (folder != null)
            {
                try
                {
                    var defaultItemType = (int)getProperty(folder, "DefaultItemType", BindingFlags.GetProperty);

                    dynamic folderName = getProperty(folder, "Name", BindingFlags.GetProperty);
                    dynamic entryID = getProperty(folder, "EntryID", BindingFlags.GetProperty);

                    if (defaultItemType == 1)
                    {
                        calendars.Add(new OutlookCalendarFolder { Name = (string.IsNullOrEmpty(parentFolderName) ? folderName.ToString() : parentFolderName + "/" + (folderName != null ? folderName.ToString() : null)), Id = entryID.ToString() });
                    }

                    dynamic subFolders = getProperty(folder, "Folders", BindingFlags.GetProperty);
                    // Recursion continues below matching folders at any depth, and below every
                    // folder at depths 0 and 1. Other branches deeper than that are not searched.
                    if (defaultItemType == 1 || depth <= 1)
                    {
                        addCalendarFolders(calendars, (string.IsNullOrEmpty(parentFolderName) ? folderName.ToString() : parentFolderName + "/" + (folderName != null ? folderName.ToString() : null)), subFolders, depth + 1);
                    }

                    System.Runtime.InteropServices.Marshal.ReleaseComObject(subFolders);
                }
                catch (Exception ex)
                {
                    // A failure on one folder is logged and skipped. The finally block still
                    // releases the folder and advances to the next, so the walk goes on.
                    ApplicationLog.WriteError(ex);
                }
                finally
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(folder);
                    folder = getProperty(folders, "GetNext", BindingFlags.InvokeMethod, null);
                }
            }
        }

        /// <summary>
        /// Makes a late-bound call through reflection InvokeMember on the COM object's runtime
        /// type. bindingFlags selects a property get, a property set or a method call, and the
        /// arguments are passed through as given.
        /// </summary>
        private static object getProperty(object comObject, string propertyName, BindingFlags bindingFlags, params object[] arguments)
        {
            return comObject.GetType().InvokeMember(
                propertyName,
                bindingFlags,
                null,
                comObject,
                arguments);
        }
    }
}
