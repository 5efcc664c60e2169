using Xunit;

namespace Plugins.Tests;

[Collection(HostCollection.Name)]
public class CalendarRegistrationTests(HostFixture host)
{
    /// <summary>
    /// The Outlook source has an empty help topic, so its line ends in "(help )".
    /// </summary>
    [Theory]
    [InlineData("ManicTime/ExchangeCalendar", "ClientPlugins.Timelines.ExchangeCalendar.ExchangeCalendar", "Wizard.AddExchangeCalendarSourceTimelineViewModel",
        "ManicTime.Plugin.ExchangeCalendar.Name (help help/add-exchange-timeline)")]
    [InlineData("ManicTime/GoogleCalendar", "ClientPlugins.Timelines.GoogleCalendar.GoogleCalendar", "Wizard.AddGoogleCalendarTimelineViewModel",
        "ManicTime.Plugin.GoogleCalendar.Name (help help/add-google-timeline)")]
    [InlineData("ManicTime/OutlookCalendar", "ClientPlugins.Timelines.OutlookCalendar.OutlookCalendar", "Wizard.AddOutlookCalendarSourceTimelineViewModel",
        "ManicTime.Plugin.OutlookCalendar.Name (help )")]
    public void Plugin_registers_its_timeline_and_the_wizard_view_model(string type, string prefix, string wizard, string sourceType)
    {
        // The "plugins" command prints one registration per line, so each Contains below must
        // match a whole line.
        var lines = host.Run("plugins").Split(Environment.NewLine);
        // Drops the last segment, e.g. "ClientPlugins.Timelines.GoogleCalendar.GoogleCalendar"
        // gives "ClientPlugins.Timelines.GoogleCalendar", where the wizard lives.
        var ns = prefix[..prefix.LastIndexOf('.')];
        Assert.Contains($"{type}: timeline type (multiple instances)", lines);
        Assert.Contains($"{type}: timeline factory {prefix}Timeline", lines);
        Assert.Contains($"{type}: entity factory Finkit.ManicTime.Client.ActivityTimelines.SingleGroupActivity", lines);
        Assert.Contains($"{type}: source type {sourceType}", lines);
        Assert.Contains($"{type}: day-view loader {prefix}DayViewLoader", lines);
        Assert.Contains($"{type}: activity fetcher {prefix}ActivityFetcher", lines);
        Assert.Contains($"{type}: add-timeline wizard {ns}.{wizard}", lines);
    }
}
