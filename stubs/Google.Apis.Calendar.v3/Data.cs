// Replacement for the Google Calendar API v3 data classes that the Google plug-in uses (not served): the
// JSON of the colours, the calendar list and the events.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3.Data
{
    public class Colors
    {
        /// <summary>The calendars' colours by colour id.</summary>
        [JsonProperty("calendar")]
        public IDictionary<string, ColorDefinition> Calendar { get; set; }
    }

    public class ColorDefinition
    {
        /// <summary>"#rrggbb".</summary>
        [JsonProperty("background")]
        public string Background { get; set; }
    }

    public class CalendarList
    {
        [JsonProperty("items")]
        public IList<CalendarListEntry> Items { get; set; }
    }

    public class CalendarListEntry
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("summary")]
        public string Summary { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("colorId")]
        public string ColorId { get; set; }

        /// <summary>"#rrggbb".</summary>
        [JsonProperty("backgroundColor")]
        public string BackgroundColor { get; set; }
    }

    public class Events
    {
        [JsonProperty("items")]
        public IList<Event> Items { get; set; }

        /// <summary>The token of the next result page; null on the last page.</summary>
        [JsonProperty("nextPageToken")]
        public string NextPageToken { get; set; }
    }

    public class Event
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("summary")]
        public string Summary { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("location")]
        public string Location { get; set; }

        [JsonProperty("start")]
        public EventDateTime Start { get; set; }

        [JsonProperty("end")]
        public EventDateTime End { get; set; }
    }

    /// <summary>A timed event's time, or an all-day event's date ("yyyy-MM-dd").</summary>
    public class EventDateTime
    {
        [JsonProperty("date")]
        public string Date { get; set; }

        [JsonProperty("dateTime")]
        public DateTime? DateTime { get; set; }
    }
}
