// Replacement for the Google Calendar API v3 client that the Google plug-in imports (not served): the
// calls it makes (colours, calendar list, events of a calendar), sent as REST requests through the
// served Google.Apis request classes. Its base address is https://www.googleapis.com/calendar/v3/, or
// the environment variable GOOGLE_CALENDAR_ADDRESS when set (a run points it at a server on this machine).
using System;
using System.Collections.Generic;
using System.Globalization;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService : BaseClientService
    {
        /// <summary>
        /// Only the read-only scope is defined in this stub; the library's Scope class also has
        /// others, such as full calendar access.
        /// </summary>
        public static class Scope
        {
            public const string CalendarReadonly = "https://www.googleapis.com/auth/calendar.readonly";
        }

        public CalendarService(Initializer initializer) : base(initializer)
        {
            Colors = new ColorsResource(this);
            CalendarList = new CalendarListResource(this);
            Events = new EventsResource(this);
        }

        public override string Name => "calendar";

        /// <summary>
        /// BaseUriOverride still comes first; the environment variable is checked next, unlike the
        /// library, which goes from the override straight to its fixed Calendar v3 address.
        /// </summary>
        public override string BaseUri => BaseUriOverride ?? Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_ADDRESS") ?? "https://www.googleapis.com/calendar/v3/";

        public override string BasePath => "calendar/v3/";

        public override IList<string> Features => Array.Empty<string>();

        public ColorsResource Colors { get; }

        public CalendarListResource CalendarList { get; }

        public EventsResource Events { get; }
    }

    /// <summary>A GET request of the Calendar API for a TResponse.</summary>
    public abstract class CalendarGetRequest<TResponse> : ClientServiceRequest<TResponse>
    {
        protected CalendarGetRequest(IClientService service, string methodName, string restPath) : base(service)
        {
            MethodName = methodName;
            RestPath = restPath;
            InitParameters();
        }

        public override string MethodName { get; }

        public override string RestPath { get; }

        public override string HttpMethod => "GET";

        protected void AddParameter(string name, string type, bool isRequired) =>
            RequestParameters.Add(name, new Parameter { Name = name, ParameterType = type, IsRequired = isRequired });
    }

    public class ColorsResource
    {
        private readonly IClientService service;

        public ColorsResource(IClientService service)
        {
            this.service = service;
        }

        public GetRequest Get() => new GetRequest(service);

        public class GetRequest : CalendarGetRequest<Colors>
        {
            public GetRequest(IClientService service) : base(service, "get", "colors")
            {
            }
        }
    }

    public class CalendarListResource
    {
        private readonly IClientService service;

        public CalendarListResource(IClientService service)
        {
            this.service = service;
        }

        public ListRequest List() => new ListRequest(service);

        public class ListRequest : CalendarGetRequest<Data.CalendarList>
        {
            public ListRequest(IClientService service) : base(service, "list", "users/me/calendarList")
            {
            }
        }
    }

    public class EventsResource
    {
        private readonly IClientService service;

        public EventsResource(IClientService service)
        {
            this.service = service;
        }

        public ListRequest List(string calendarId) => new ListRequest(service, calendarId);

        public class ListRequest : CalendarGetRequest<Data.Events>
        {
            /// <summary>
            /// Only these five parameters are registered in this stub; the library's events list
            /// request also takes others, such as maxResults, orderBy and q.
            /// </summary>
            public ListRequest(IClientService service, string calendarId) : base(service, "list", "calendars/{calendarId}/events")
            {
                CalendarId = calendarId;
                AddParameter("calendarId", "path", true);
                AddParameter("timeMin", "query", false);
                AddParameter("timeMax", "query", false);
                AddParameter("singleEvents", "query", false);
                AddParameter("pageToken", "query", false);
            }

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public string CalendarId { get; }

            /// <summary>Events that end after this time (sent in RFC 3339, UTC).</summary>
            public DateTime? TimeMin { get; set; }

            /// <summary>Events that start before this time.</summary>
            public DateTime? TimeMax { get; set; }

            /// <summary>Recurring events as their single instances.</summary>
            public bool? SingleEvents { get; set; }

            /// <summary>The page to return, as the previous page's NextPageToken gave it.</summary>
            [RequestParameter("pageToken", RequestParameterType.Query)]
            public string PageToken { get; set; }

            [RequestParameter("timeMin", RequestParameterType.Query)]
            public string TimeMinText => Rfc3339(TimeMin);

            [RequestParameter("timeMax", RequestParameterType.Query)]
            public string TimeMaxText => Rfc3339(TimeMax);

            [RequestParameter("singleEvents", RequestParameterType.Query)]
            public string SingleEventsText => SingleEvents?.ToString().ToLowerInvariant();

            private static string Rfc3339(DateTime? time) =>
                time?.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }
    }
}
