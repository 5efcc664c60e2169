using Finkit.ManicTime.Shared.AppSettings;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Plugins.Tests;

[Collection(HostCollection.Name)]
public class ExchangeCalendarTests(HostFixture host)
{
    private const string Type = "ManicTime/ExchangeCalendar";
    /// <summary>
    /// ValidUntilUtc lies far past the calendar days used here.
    /// </summary>
    private const string Token = """{ "AccessToken": "graph-token", "ValidUntilUtc": "2099-01-01T00:00:00Z", "SerializedTokenCache": [] }""";
    private const string Password = """{ "Office365Username": "ann@example.com", "Office365Password": "secret" }""";

    private string[] Run(string command) => host.Run(command).Split(Environment.NewLine);

    [Fact]
    public void Day_view_with_a_token_gives_the_days_meetings_in_one_group()
    {
        // Holiday is marked inactive, Late review is cut at midnight, and Planning falls on the
        // next day.
        Assert.Equal(new[]
        {
            "2030-01-07 00:00 - 2030-01-08 00:00 | Holiday |  #FF1E88E5 | Holiday | inactive",
            "2030-01-07 09:00 - 2030-01-07 09:15 | Standup @ Room 4 [Team, Daily] |  #FF1E88E5 | Standup",
            "2030-01-07 23:30 - 2030-01-08 00:00 | Late review |  #FF1E88E5 | Late review"
        }, Run($"dayview {Type} {host.TimelineFile(Token)} 2030-01-07 2030-01-07T23:59"));

        var refused = host.TimelineFile("""{ "AccessToken": "other-token", "ValidUntilUtc": "2099-01-01T00:00:00Z", "SerializedTokenCache": [] }""");
        // "other-token" is not the server's token; the message after the colon is empty.
        Assert.Equal(new[] { "error: Calendar request failed (Unauthorized): " }, Run($"dayview {Type} {refused} 2030-01-07 2030-01-07T23:59"));
    }

    [Fact]
    public void Day_start_shift_moves_the_day_and_keeps_its_all_day_meeting()
    {
        var settings = host.Host.Services.GetRequiredService<GlobalAppSettings>();
        // Days run from 04:00 to 04:00, so Holiday moves with the day and Late review keeps its
        // 01:00 end.
        settings.Set("DayStartShift", "04:00");
        try
        {
            Assert.Equal(new[]
            {
                "2030-01-07 04:00 - 2030-01-08 04:00 | Holiday |  #FF1E88E5 | Holiday | inactive",
                "2030-01-07 09:00 - 2030-01-07 09:15 | Standup @ Room 4 [Team, Daily] |  #FF1E88E5 | Standup",
                "2030-01-07 23:30 - 2030-01-08 01:00 | Late review |  #FF1E88E5 | Late review"
            }, Run($"dayview {Type} {host.TimelineFile(Token)} 2030-01-07 2030-01-07T23:59"));
        }
        finally
        {
            // Reset even on failure so other tests see unshifted days.
            settings.Set("DayStartShift", null);
        }
    }

    [Fact]
    public void Activities_over_two_days_come_by_end_time_and_a_query_keeps_matching_ones()
    {
        var timeline = host.TimelineFile(Token);
        // Late review is split at midnight into two activities, one per day.
        Assert.Equal(new[]
        {
            "2030-01-07 09:00 - 2030-01-07 09:15 | Standup @ Room 4 [Team, Daily] |  #FF1E88E5 | Standup",
            "2030-01-07 23:30 - 2030-01-08 00:00 | Late review |  #FF1E88E5 | Late review",
            "2030-01-07 00:00 - 2030-01-08 00:00 | Holiday |  #FF1E88E5 | Holiday | inactive",
            "2030-01-08 00:00 - 2030-01-08 01:00 | Late review |  #FF1E88E5 | Late review",
            "2030-01-08 10:00 - 2030-01-08 11:00 | Planning @ Room 1 |  #FF1E88E5 | Planning"
        }, Run($"activities {Type} {timeline} 2030-01-07 2030-01-08"));

        // "room" matches the locations "Room 4" and "Room 1" regardless of case; the other events
        // have empty locations.
        Assert.Equal(new[]
        {
            "2030-01-07 09:00 - 2030-01-07 09:15 | Standup @ Room 4 [Team, Daily] |  #FF1E88E5 | Standup",
            "2030-01-08 10:00 - 2030-01-08 11:00 | Planning @ Room 1 |  #FF1E88E5 | Planning"
        }, Run($"activities {Type} {timeline} 2030-01-07 2030-01-08 room"));
    }

    [Fact]
    public void Stored_user_name_and_password_read_the_mailbox_through_EWS()
    {
        // The credential path wins over a token, and keeps only what overlaps the window.
        var both = host.TimelineFile(Password.TrimEnd('}') + ", " + Token.Replace("graph-token", "other-token").TrimStart('{'));
        Assert.Equal(new[]
        {
            "2030-01-07 00:00 - 2030-01-08 00:00 | Holiday |  #FF1E88E5 | Holiday | inactive",
            "2030-01-07 09:00 - 2030-01-07 09:15 | Standup @ Room 4 [Team, Daily] |  #FF1E88E5 | Standup",
            "2030-01-07 23:30 - 2030-01-08 00:00 | Late review |  #FF1E88E5 | Late review"
        }, Run($"dayview {Type} {both} 2030-01-07 2030-01-07T23:59"));

        // "planning" matches the subject "Planning" regardless of case.
        Assert.Equal(new[] { "2030-01-08 10:00 - 2030-01-08 11:00 | Planning @ Room 1 |  #FF1E88E5 | Planning" },
            Run($"activities {Type} {host.TimelineFile(Password)} 2030-01-08 2030-01-08 planning"));
    }

    [Fact]
    public void A_wrong_password_gives_the_services_error()
    {
        var wrong = host.TimelineFile("""{ "Office365Username": "ann@example.com", "Office365Password": "guess" }""");
        // The service's own message is passed on after the plug-in's prefix.
        Assert.Equal(new[] { "error: Error retrieving calendar items: ErrorAccessDenied - The user name or password is not valid." },
            Run($"dayview {Type} {wrong} 2030-01-07 2030-01-07T23:59"));
    }
}
