/*
 * Holds one calendar's id, title and color together with that calendar's events.
 */
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class CalendarGroup 
{
	public string Id { get; set; }
	public string Title { get; set; }
	public int Color { get; set; }
	public CalendarEvent[] CalendarEvents { get; set; }
}
