/*
 * Converts a Google Calendar API event into a flat record of id, text fields, start and end. It
 * marks the event all-day when its start carries only a date and no time.
 */
using Google;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using System;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using System.Globalization;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class CalendarEvent
{
	public string Id { get; set; }
	public DateTime StartTime { get; set; }
	public DateTime EndTime { get; set; }
	public string Summary { get; set; }
	public string Description { get; set; }
	public string Location { get; set; }
	public bool IsAllDay { get; set; }

	public static CalendarEvent FromGoogleEvent(Event googleEvent)
	{
		var calendarEvent = new CalendarEvent
		{
			Id = googleEvent.Id,
			Summary = googleEvent.Summary,
			Description = googleEvent.Description,
			Location = googleEvent.Location,
		};
		// Timed events fill Start.DateTime; all-day events leave it null and give Start.Date as a
		// date-only string.
		calendarEvent.IsAllDay = googleEvent.Start.DateTime == null;
		// For an all-day event, a yyyy-MM-dd string parses to midnight of that day; a string in
		// any other form throws FormatException.
		calendarEvent.StartTime = googleEvent.Start.DateTime ?? DateTime.ParseExact(googleEvent.Start.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
		// For all-day events, End.Date is the day after the last day, so EndTime falls on the
		// midnight that closes the event.
		calendarEvent.EndTime = googleEvent.End.DateTime ?? DateTime.ParseExact(googleEvent.End.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture);

		return calendarEvent;
	}
}
