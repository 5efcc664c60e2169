/*
 * Reads calendar events for a time window from the Microsoft Graph calendarview endpoint and turns
 * them into timeline activities. Before each request the shared credentials are checked, and the
 * token is obtained again when it expires within two minutes. A new token is copied into the
 * timeline, and the timeline is saved. Enumeration first loads the timeline's stored token into
 * the shared credentials, then calls the importer once per day, passing this service along.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Json;
using Finkit.ManicTime.Shared.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365CalendarService
    {
        private readonly Office365Authentication _authentication;
        /// <summary>
        /// Shared token state: each request reads its access token, and EnsureToken and
        /// UpdateTimeline read its expiry and token cache after authenticating.
        /// </summary>
        private readonly Office365Credentials _globCredentials;
        private readonly TimelinesMessageClient _timelinesMessageClient;

        public Office365CalendarService(Office365Credentials globCredentials, Office365Authentication authentication, TimelinesMessageClient timelinesMessageClient)
        {
            _globCredentials = globCredentials;
            _authentication = authentication;
            _timelinesMessageClient = timelinesMessageClient;
        }

        public async Task<Office365CalendarItem[]> GetCalendarItems(DateTime from, DateTime to, ExchangeCalendarTimeline timeline = null)
        {
            await EnsureToken(timeline).ConfigureAwait(false);

            string responseBody;
            // Built after EnsureToken, so the header carries the token just obtained or refreshed.
            var authHeader = new AuthenticationHeaderValue("Bearer", _globCredentials.AccessToken);
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                client.DefaultRequestHeaders.Authorization = authHeader;
                client.DefaultRequestHeaders.Add("client-request-id", Guid.NewGuid().ToString());
                // Both bounds are formatted as local-looking text with no zone suffix, so the
                // DateTime Kind is not sent.
                var response = await client.GetAsync($"{AppSettings.Default.GraphAddress}v1.0/me/calendarview?startDateTime={@from:yyyy-MM-ddTHH:mm:ss}&endDateTime={to:yyyy-MM-ddTHH:mm:ss}").ConfigureAwait(false);
                // The body is read before the status check so a failure message can include the
                // server's reply.
                responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    throw new Exception($"Calendar request failed ({response.StatusCode}): {responseBody}");
            }

            // Graph returns the events inside a "value" array, and only that array is
            // deserialized.
            var json = JToken.Parse(responseBody);
            var value = json["value"].ToString();
            return JsonConvert.DeserializeObject<Office365CalendarItem[]>(value, JsonSettings.Default)!;
        }

        /// <summary>
        /// The timeline's activities from timeline date startDate to endDate, read a day at a time
        /// with the timeline's stored token (or stored user name and password).
        /// </summary>
        public IEnumerable<Activity> Office365CalendarEnumerate(Timeline timeline, int startDate, int endDate, string query, Settings settings,
            Func<Group> getNewGroup, Func<Activity> getNewActivity, GlobalAppSettings globalAppSettings)
        {
            var exchangeCalendarTimeline = (ExchangeCalendarTimeline)timeline;
            // With no stored token, the shared credentials keep whatever they already hold.
            if (exchangeCalendarTimeline.AccessToken != null)
                _globCredentials.SetGlobalCredentialsFromTimelineOptions(exchangeCalendarTimeline);

            var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();
            var activities = new List<Activity>();
            // One call a day: the importer's all-day rule, and its all-day activities that span the
            // window, assume a window of one day. A stored password is used as it is stored.
            for (var date = startDate; date <= endDate; date++)
                activities.AddRange(ExchangeCalendarImporter.GetEvents(exchangeCalendarTimeline, getNewGroup, getNewActivity,
                    WindowsDayStartShiftHelper.AsStartDateTime(date, dayStartShift), WindowsDayStartShiftHelper.AsStartDateTime(date + 1, dayStartShift),
                    this, password => password, dayStartShift));

            // The filter is case-insensitive and is applied lazily when the result is enumerated.
            return string.IsNullOrEmpty(query)
                ? activities
                : activities.Where(a => a.DisplayName.Contains(query, StringComparison.CurrentCultureIgnoreCase));
        }

        private async Task EnsureToken(ExchangeCalendarTimeline timeline)
        {
            // A token counts as expired two minutes early: one valid until 10:01 is renewed at
            // 10:00.
            if (_globCredentials.ValidUntilUtc < DateTime.UtcNow.AddMinutes(2))
            {
                // With no token cache there is nothing to refresh from, so full authentication
                // runs; otherwise a silent refresh is tried.
                if (_globCredentials.SerializedTokenCache == null)
                    await _authentication.AuthenticateAsync().ConfigureAwait(false);
                else
                    await _authentication.RefreshTokenSilentlyAsync(false).ConfigureAwait(false);
                // A null timeline, the default in GetCalendarItems, leaves the new token only in
                // the shared credentials.
                if (timeline != null)
                    UpdateTimeline(timeline);
            }
        }

        private void UpdateTimeline(ExchangeCalendarTimeline timeline)
        {
            timeline.AccessToken = _globCredentials.AccessToken;
            timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_globCredentials.ValidUntilUtc);
            // The cache bytes are stored as an int array on the timeline.
            timeline.SerializedTokenCache = _globCredentials.SerializedTokenCache.Select(static b => (int)b).ToArray();
            timeline.SerializedTokenCacheFormat = _globCredentials.SerializedTokenCacheFormat;
            // Blocks on the save, then copies the returned timestamp so the in-memory timeline
            // matches what was saved.
            var savedTimeline = _timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;
            timeline.Timestamp = savedTimeline.Timestamp;
        }
    }
}
