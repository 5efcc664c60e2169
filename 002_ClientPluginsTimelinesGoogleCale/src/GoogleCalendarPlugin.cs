using System.Xml.Serialization;
using Finkit.ManicTime.Client.Plugins.Timelines;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;

namespace ClientPlugins.Timelines.GoogleCalendar;

[Plugin]
public class GoogleCalendarPlugin
{
	/// <summary>
	/// Source and timeline types share one name string.
	/// </summary>
	public const string SourceTypeName = @"ManicTime/GoogleCalendar";
	public const string TimelineTypeName = @"ManicTime/GoogleCalendar";
	/// <summary>
	/// A localization key, not the text shown to the user.
	/// </summary>
	private const string DisplayName = "ManicTime.Plugin.GoogleCalendar.Name";
}
