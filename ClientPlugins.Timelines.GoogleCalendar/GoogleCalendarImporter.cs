/*
 * Turns Google Calendar events in a time range into timeline activities, with one group per
 * calendar. It blocks on the service's asynchronous fetch. For each returned calendar, it builds a
 * group from the supplied factory and maps that calendar's events to activities clipped to the
 * from–to range.
 */
using System;
using System.Linq;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarImporter
{
	private readonly GoogleCalendarService googleCalendarService;
	private readonly GlobalAppSettings globalAppSettings;

	public GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
	{
		this.googleCalendarService = googleCalendarService;
		this.globalAppSettings = globalAppSettings;
	}

	public Activity[] GetEvents(string timelineKey, Func<Group> createGroup, Func<Activity> createActivity, string[] calendarIds, DateTime from, DateTime to)
	{
		// .Result blocks the caller until the fetch finishes; a failed fetch surfaces here as
		// AggregateException.
		var calendarGroups = googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds).Result;

		return calendarGroups.SelectMany(g =>
		{
			// The day-start shift moves where a day begins, which drives the all-day test below.
			var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();
			var group = createGroup();
			// DisplayKey copies the factory's default DisplayName, so it must run before the title
			// overwrites DisplayName.
			group.DisplayKey = group.DisplayName;
			group.Color = g.Color;
			((TimelineEntity)group).SourceId = g.Id;
			group.DisplayName = g.Title;

			// Timed events always pass. An all-day event passes only if it starts no later than
			// the shifted start of from's day and ends no earlier than the shifted start of to's
			// day.
			return g.CalendarEvents
				.Where(a => !a.IsAllDay || (DateTimeHelper.FromUnshiftedDateTime(a.StartTime) <= from.AsStartDate((TimeSpan)dayStartShift) && DateTimeHelper.FromUnshiftedDateTime(a.EndTime) >= to.AsStartDate((TimeSpan)dayStartShift)))
				.Select(a =>
				{
					var e = createActivity();
					((TimelineEntity)e).SourceId = a.Id;
					e.DisplayName = $"{a.Summary}{(string.IsNullOrEmpty(a.Location) ? "" : $" ({a.Location})")}";
					e.Group = group;
					e.AdditionalData = a.Description;
					if (a.IsAllDay)
					{
						// A kept all-day event spans exactly the requested range and is marked
						// inactive.
						e.StartTime = from;
						e.EndTime = to;
						e.IsActive = false;
					}
					else
					{
						// Timed events are clipped to the range: an event from 08:00 to 10:00,
						// queried for 09:00 to 12:00, becomes 09:00 to 10:00.
						e.StartTime = (from > a.StartTime) ? from : a.StartTime;
						e.EndTime = (to < a.EndTime) ? to : a.EndTime;
					}

					return e;
				});
		}).ToArray();
	}
}
