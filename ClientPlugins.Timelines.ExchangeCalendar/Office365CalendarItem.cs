namespace ClientPlugins.Timelines.ExchangeCalendar;

/// <summary>A calendar event as the Graph service gives it (the names are the JSON's).</summary>
public class Office365CalendarItem
{
    public string id { get; set; }

    public string subject { get; set; }

    public bool isAllDay { get; set; }

    public Office365DateTime start { get; set; }

    public Office365DateTime end { get; set; }

    public Office365Location location { get; set; }

    public List<string> categories { get; set; }

    /// <summary>A time as given: in UTC, as Graph gives it when no time zone is asked for.</summary>
    public class Office365DateTime
    {
        public DateTime dateTime { get; set; }
    }

    public class Office365Location
    {
        public string displayName { get; set; }
    }
}
