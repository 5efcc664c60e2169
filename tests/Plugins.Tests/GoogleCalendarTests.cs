using Xunit;

namespace Plugins.Tests;

[Collection(HostCollection.Name)]
public class GoogleCalendarTests(HostFixture host)
{
    private const string Type = "ManicTime/GoogleCalendar";

    /// <summary>
    /// Output is split per line, so each expected element is one rendered event, in order.
    /// </summary>
    private string[] Run(string command) => host.Run(command).Split(Environment.NewLine);

    [Fact]
    public void Day_view_gives_a_group_per_shown_calendar_with_its_events_clipped()
    {
        // All-day events only when they cover the window; timed ones clipped to it.
        Assert.Equal(new[]
        {
            "2030-01-07 00:00 - 2030-01-08 00:00 | Conference | Work #FFAC725E |  | inactive",
            "2030-01-07 08:00 - 2030-01-07 09:00 | Dentist | Home #FF7BD148 | ",
            "2030-01-07 13:00 - 2030-01-07 14:00 | Design (Room 2) | Work #FFAC725E | Sketches",
            "2030-01-07 22:00 - 2030-01-08 00:00 | Night shift | Work #FFAC725E | "
        }, Run($"dayview {Type} {host.TimelineFile("""{ "TimelineKey": "google-timeline", "CalendarsToShow": null }""")} 2030-01-07 2030-01-08"));

        // Listing only "home" drops every Work event, while null shows all calendars.
        Assert.Equal(new[] { "2030-01-07 08:00 - 2030-01-07 09:00 | Dentist | Home #FF7BD148 | " },
            Run($"dayview {Type} {host.TimelineFile("""{ "TimelineKey": "google-timeline", "CalendarsToShow": [ "home" ] }""")} 2030-01-07 2030-01-08"));
    }

    [Fact]
    public void Activities_come_latest_day_first()
    {
        // Night shift crosses midnight, so it appears once per day, split at 00:00, and the
        // all-day Conference repeats on both days.
        Assert.Equal(new[]
        {
            "2030-01-08 00:00 - 2030-01-09 00:00 | Conference | Work #FFAC725E |  | inactive",
            "2030-01-08 00:00 - 2030-01-09 00:00 | Offsite | Work #FFAC725E |  | inactive",
            "2030-01-08 00:00 - 2030-01-08 02:00 | Night shift | Work #FFAC725E | ",
            "2030-01-07 22:00 - 2030-01-08 00:00 | Night shift | Work #FFAC725E | ",
            "2030-01-07 00:00 - 2030-01-08 00:00 | Conference | Work #FFAC725E |  | inactive",
            "2030-01-07 13:00 - 2030-01-07 14:00 | Design (Room 2) | Work #FFAC725E | Sketches"
        }, Run($"activities {Type} {host.TimelineFile("""{ "TimelineKey": "google-timeline", "CalendarsToShow": [ "work" ] }""")} 2030-01-07 2030-01-08"));
    }

    [Fact]
    public void A_refused_token_gives_the_loaders_error()
    {
        // The client library's error text comes through verbatim behind an "error: " prefix.
        Assert.Equal(new[] { "error: The service calendar has thrown an exception. HttpStatusCode is Unauthorized. No error message was specified." },
            Run($"dayview {Type} {host.TimelineFile("""{ "TimelineKey": "refused-timeline" }""")} 2030-01-07 2030-01-08"));
    }
}
