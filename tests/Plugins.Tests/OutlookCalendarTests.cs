using ClientPlugins.Timelines.OutlookCalendar;
using Finkit.ManicTime.Plugins.Groups;
using Xunit;

namespace Plugins.Tests;

[Collection(HostCollection.Name)]
public class OutlookCalendarTests(HostFixture host)
{
    private const string Type = "ManicTime/OutlookCalendar";
    private const string Timeline = """{ "OutlookCalendars": [ { "Name": "Calendar", "Color": -16777216, "OutlookCalendarId": null } ], "UseCategories": true }""";

    [Fact]
    public void Without_Outlook_the_day_view_and_activities_report_the_error()
    {
        // Outlook is not running and cannot be started here: there is no COM.
        var (output, log) = host.RunLogged($"dayview {Type} {host.TimelineFile(Timeline)} 2030-01-07 2030-01-08");
        Assert.Equal("error: Value cannot be null. (Parameter 'type')", output);
        // The output holds only the exception message, while the log carries the cause.
        Assert.Contains("Outlook.Application is not running", log);

        Assert.Equal("error: Value cannot be null. (Parameter 'type')", host.Run($"activities {Type} {host.TimelineFile(Timeline)} 2030-01-07 2030-01-07"));
    }

    [Fact]
    public void Category_colours_outside_the_map_are_refused()
    {
        Assert.Equal(unchecked((int)0xFF616161), OutlookGroups.MapOutlookColorToColor(0));
        Assert.Equal(unchecked((int)0xFF6FC14B), OutlookGroups.MapOutlookColorToColor(25));
        // Valid indices are 0 through 25, and both neighbours of that range throw.
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(-1));
    }

    [Fact]
    public void A_group_is_found_by_the_first_category_else_the_default_group()
    {
        var groups = new OutlookGroups();
        // With no default group set, any lookup throws a plain Exception.
        Assert.Throws<Exception>(() => groups.GetGroup("Work"));

        var work = new Group { DisplayName = "Work" };
        var calendar = new Group { DisplayName = "Calendar" };
        groups.Add(work);
        groups.SetDefaultGroup(new Group { DisplayName = "Old" });
        // Setting a default again replaces the earlier one, which then no longer appears in the
        // enumeration.
        groups.SetDefaultGroup(calendar);
        Assert.Equal(new[] { work, calendar }, groups);

        // Only the first comma-separated category is matched, and case-sensitively; any other
        // input falls back to the default group.
        Assert.Same(work, groups.GetGroup("Work, Travel"));
        Assert.Same(calendar, groups.GetGroup("Travel, Work"));
        Assert.Same(calendar, groups.GetGroup("work"));
        Assert.Same(calendar, groups.GetGroup(""));
        Assert.Same(calendar, groups.GetGroup(null));
    }
}
