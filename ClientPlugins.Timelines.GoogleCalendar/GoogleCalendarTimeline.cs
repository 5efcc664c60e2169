using System;
using System.Windows.Controls;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    #region ManicTime Client Timline

    /// <summary>
    /// Describes google calendar timeline.
    /// </summary>
    public class GoogleCalendarTimeline : Timeline
    {
        /// <summary>
        /// Stored in the timeline's Properties bag; when never set, the getter returns the default
        /// for int, which is 0.
        /// </summary>
        public int GroupColor
        {
            get
            {
                return GetPropertyValueOrDefault<int>("GroupColor");
            }
            set
            {
                Properties["GroupColor"] = value;
            }
        }

        /// <summary>
        /// Also kept in Properties. When never set, the getter returns the default for a string
        /// array, which is null, not an empty array, so callers must handle null.
        /// </summary>
        public string[] CalendarsToShow
        {
            get
            {
                return GetPropertyValueOrDefault<string[]>("CalendarsToShow");
            }
            set
            {
                Properties["CalendarsToShow"] = value;
            }
        }

        public GoogleCalendarTimeline(
            TimelineType timelineType,
            string typeName,
            string genericTypeName,
            Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
    /// <summary>
    /// Flags an empty field with the message "Required"; any non-empty text is valid.
    /// </summary>
    public class RequiredValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            ValidationResult result = new ValidationResult(true, null);

            // value not set for TextBox controls
            if (value == null)
            {
                value = string.Empty;
            }

            // Whitespace counts as a value: only a zero-length string fails, so "   " passes as
            // valid.
            if (value.ToString().Length <= 0)
            {
                result = new ValidationResult(false, "Required");
            }

            return result;
        }
    }
    #endregion
}
