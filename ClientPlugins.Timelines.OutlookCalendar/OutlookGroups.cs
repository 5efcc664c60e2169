/*
 * Holds the groups an import assigns activities to: one group per Outlook category plus a single
 * current default group. It also maps Outlook category color codes to timeline colors. The
 * importer fills the list first, then calls SetDefaultGroup for each calendar before it resolves
 * appointments with GetGroup, which requires a default group to have been set.
 */
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    ///     Class for Outlook calendar groups
    /// </summary>
    public class OutlookGroups : List<Group>
    {
        /// <summary>
        ///     The default group.
        /// </summary>
        private Group defaultGroup;

        /// <summary>
        /// Null until SetDefaultGroup is first called; only that method changes it.
        /// </summary>
        public Group DefaultGroup
        {
            get
            {
                return defaultGroup;
            }
        }

        /// <summary>
        ///     Sets the default group.
        /// </summary>
        /// <param name="defaultGroup">The default group.</param>
        public void SetDefaultGroup(Group defaultGroup)
        {
            // The previous default is removed before the new one is added, so SetDefaultGroup
            // leaves just one default in the list at a time. On the first call the field is null,
            // and nothing is removed.
            if (Contains(this.defaultGroup))
            {
                Remove(this.defaultGroup);
            }

            this.defaultGroup = defaultGroup;
            Add(this.defaultGroup);
        }

        /// <summary>
        ///     Maps the outlook color to timeline entity color
        /// </summary>
        /// <param name="outlookColor">Color to map</param>
        /// <returns>Mapped color</returns>
        public static int MapOutlookColorToColor(int outlookColor)
        {
            // Codes 0 through 25 map to fixed RGB triples. Any other code throws
            // ArgumentOutOfRangeException carrying the code, so callers must either pass known
            // codes or handle the exception.
            switch (outlookColor)
            {
                case 0:
                    return ColorHelper.RgbValuesToColor(97, 97, 97);
                case 1:
                    return ColorHelper.RgbValuesToColor(229, 115, 115);
                case 2:
                    return ColorHelper.RgbValuesToColor(255, 183, 76);
                case 3:
                    return ColorHelper.RgbValuesToColor(255, 241, 117);
                case 4:
                    return ColorHelper.RgbValuesToColor(100, 181, 247);
                case 5:
                    return ColorHelper.RgbValuesToColor(77, 148, 255);
                case 6:
                    return ColorHelper.RgbValuesToColor(168, 119, 255);
                case 7:
                    return ColorHelper.RgbValuesToColor(255, 138, 128);
                case 8:
                    return ColorHelper.RgbValuesToColor(220, 231, 118);
                case 9:
                    return ColorHelper.RgbValuesToColor(241, 143, 1);
                case 10:
                    return ColorHelper.RgbValuesToColor(124, 179, 66);
                case 11:
                    return ColorHelper.RgbValuesToColor(124, 179, 113);
                case 12:
                    return ColorHelper.RgbValuesToColor(3, 155, 229);
                case 13:
                    return ColorHelper.RgbValuesToColor(40, 40, 40);
                case 14:
                    return ColorHelper.RgbValuesToColor(41, 41, 41);
                case 15:
                    return ColorHelper.RgbValuesToColor(42, 42, 42);
                case 16:
                    return ColorHelper.RgbValuesToColor(43, 153, 61);
                case 17:
                    return ColorHelper.RgbValuesToColor(241, 227, 179);
                case 18:
                    return ColorHelper.RgbValuesToColor(128, 197, 235);
                case 19:
                    return ColorHelper.RgbValuesToColor(255, 174, 135);
                case 20:
                    return ColorHelper.RgbValuesToColor(135, 110, 161);
                case 21:
                    return ColorHelper.RgbValuesToColor(46, 46, 46);
                case 22:
                    return ColorHelper.RgbValuesToColor(143, 133, 125);
                case 23:
                    return ColorHelper.RgbValuesToColor(222, 218, 169);
                case 24:
                    return ColorHelper.RgbValuesToColor(209, 217, 134);
                case 25:
                    return ColorHelper.RgbValuesToColor(111, 193, 75);
                default:
                    throw new ArgumentOutOfRangeException("Unknown group color! " + outlookColor);
            }
        }

        /// <summary>
        ///     Gets the group.
        /// </summary>
        /// <param name="categories">The categories.</param>
        /// <returns>Computed group.</returns>
        public Group GetGroup(string categories)
        {
            // Throws unless SetDefaultGroup has been called first.
            if (this.DefaultGroup == null)
            {
                throw new Exception("Default group is null!");
            }

            if (string.IsNullOrEmpty(categories))
            {
                return this.DefaultGroup;
            }

            // Only the first comma-separated category counts; it is trimmed and matched exactly
            // and case-sensitively against DisplayName. For example, "Red, Blue" looks up "Red",
            // and a name with no matching group falls back to the default.
            var displayName = categories.Split(new[] { ',' }).First().Trim();
            var group = this.FirstOrDefault(g => g.DisplayName == displayName);
            if (group == null)
            {
                group = this.DefaultGroup;
            }

            return group;
        }
    }
}
