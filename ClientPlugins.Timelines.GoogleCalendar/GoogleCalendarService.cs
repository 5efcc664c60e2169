/*
 * Reads a user's Google Calendar data with read-only access and turns it into plugin types: a
 * calendar list with brush colors, and per-calendar event groups for a date range. Every public
 * operation first gets an OAuth credential for the given timeline key, with tokens kept in a file
 * store under the key path, and then builds a new CalendarService. Calendar color definitions are
 * fetched once and cached in CalendarColors, so event grouping can map each calendar's color id to
 * an RGB value. Event lists are collected across all result pages before conversion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using ColorHelper = Finkit.ManicTime.Shared.Helpers.ColorHelper;

namespace ClientPlugins.Timelines.GoogleCalendar
{
	public class GoogleCalendarService
	{
		private readonly FileDataStore m_Store;
		private readonly string        m_clientSecret;
		private readonly string        m_clientId;

		/// <summary>
		/// Color definitions keyed by calendar color id. GetColors fills this, and it stays null
		/// until then, which GetCalendarEvents checks so it can load the colors on first use.
		/// </summary>
		public IDictionary<string, ColorDefinition> CalendarColors { get; set; }

		public GoogleCalendarService(string keyPath)
		{
			m_clientSecret = Strings.credentialsKey1;
		    m_clientId = Strings.credentialsKey2;
		    // The true argument makes keyPath a full folder path, not a folder under the
		    // application data directory.
		    m_Store = new FileDataStore(keyPath, true);
		}

		public async Task GetColors(string timelineKey)
		{
			var credential = await GetCredentialsAsync(timelineKey, CancellationToken.None);
			var service = new CalendarService(new BaseClientService.Initializer
			{
				HttpClientInitializer = credential,
				ApplicationName = Strings.productName
			});

			CalendarColors = (await service.Colors.Get().ExecuteAsync()).Calendar;
		}

		public async Task<CalendarGroup[]> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds)
		{
			// Colors are fetched only on the first call; later calls reuse the cached map, even
			// for a different timeline key.
			if (CalendarColors == null)
				await GetColors(timelineKey);

			var credential = await GetCredentialsAsync(timelineKey, CancellationToken.None);
			var service = new CalendarService(new BaseClientService.Initializer
			{
				HttpClientInitializer = credential,
				ApplicationName = Strings.productName
			});

			CalendarList calendarList = await service.CalendarList.List().ExecuteAsync();

			// A null calendarIds keeps every calendar, while an empty array keeps none.
			var calendarListEntries = calendarList.Items.Where(a => calendarIds == null || calendarIds.Contains(a.Id));
			var events = new List<CalendarGroup>();

			foreach (var entry in calendarListEntries)
			{
				// Calendars are queried one after another, and each call waits for that calendar's
				// full paged event list.
				var  calendarEventsList  = await GetCalendarEvents(service, entry.Id, @from, to);
				var calendarGroup = new CalendarGroup
				{
					Id = entry.Id,
					Title = entry.Summary,
					CalendarEvents = calendarEventsList.Items.Select(CalendarEvent.FromGoogleEvent).ToArray(),
					Color = CalendarColors[entry.ColorId].Background.ToRgb()
				};

				events.Add(calendarGroup);
			}

			return events.ToArray();
		}
		
		public async Task<Events> GetCalendarEvents(CalendarService service, string calendarId, DateTime from, DateTime to)
		{
			var request = service.Events.List(calendarId);
			request.TimeMin = from;
			request.TimeMax = to;
			// Recurring events are expanded into separate instances, so each occurrence in the
			// range comes back as its own event.
			request.SingleEvents = true;
			
			var events = await request.ExecuteAsync();
			// Each further result page is added to the first page's items.
			while (events.NextPageToken != null)
			{
				request.PageToken = events.NextPageToken;
				var page = await request.ExecuteAsync();
				events.Items = events.Items.Concat(page.Items).ToList();
				events.NextPageToken = page.NextPageToken;
			}
			return events;
		}

		public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
		{
			var credential = await GetCredentialsAsync(timelineKey, CancellationToken.None);
			var service = new CalendarService(new BaseClientService.Initializer
			{
				HttpClientInitializer = credential,
				ApplicationName = Strings.productName
			});

			var calendarList = await service.CalendarList.List().ExecuteAsync();
			return calendarList.Items.Select(ConvertToGoogleCalendarListItem).ToArray();
		}
		
		public async Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken  cancellationToken)
		{
			try
			{
				var clientSecrets = new ClientSecrets
				{
					ClientId = m_clientId,
					ClientSecret = m_clientSecret
				};
				
				// The timeline key is the user name under which the broker saves and looks up
				// tokens in m_Store, so each timeline keeps its own authorization. When no stored
				// token is usable, the broker starts an interactive sign-in.
				return await GoogleWebAuthorizationBroker.AuthorizeAsync(clientSecrets, new []{ CalendarService.Scope.CalendarReadonly }, timelineKey, cancellationToken, m_Store, null).ConfigureAwait(false);
			}
			catch (ArgumentException)
			{
				// An ArgumentException from authorization is replaced by a general Exception that
				// carries only the Strings.googleCalendarPath message.
				throw new Exception(Strings.googleCalendarPath);
			}
		}
		
		private Color ConvertToColor(int argb)
		{
			// System.Drawing keeps alpha in the top byte, so 0xFF336699 gives A=255, R=0x33,
			// G=0x66, B=0x99 for the WPF color.
			var color = System.Drawing.Color.FromArgb(argb);
			return Color.FromArgb(color.A, color.R, color.G, color.B);
		}

		private GoogleCalendarListItem ConvertToGoogleCalendarListItem(CalendarListEntry calendar)
		{
			return new GoogleCalendarListItem
			{
				IsChecked       = false,
				Summary         = calendar.Summary,
				Id              = calendar.Id,
				Description     = calendar.Description,
				BackgroundColor = new SolidColorBrush(ConvertToColor(calendar.BackgroundColor.ToArgb()))
			};
		}
		}
}
