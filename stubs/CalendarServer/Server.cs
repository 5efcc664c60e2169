// Stand-in for the calendar servers the calendar plug-ins call: Graph (calendarview), EWS (FindItem) and
// Google Calendar v3 (calendar list, events of a calendar, colours).
// It serves the events of a JSON data file, filtered by the requested range, over https with the
// self-signed localhost certificate beside it, and refuses a request without the credentials in the data.
//
// Data file: { "token": "<bearer token>", "users": { "<user name>": "<password>" },
//              "events": [ <Graph events: id, subject, isAllDay, start/end { dateTime (UTC) }, location { displayName }, categories> ],
//              "google": { "colors": { "<colour id>": { "background": "#rrggbb", "foreground": "#rrggbb" } },
//                          "calendars": [ { <calendar list entry: id, summary, description, colorId, backgroundColor>,
//                                           "events": [ <Google events: id, summary, description, location, start/end { dateTime or date }> ] } ] } }
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CalendarServer;

public static class Server
{
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
    private static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";

    public static WebApplication Create(string dataPath, string url)
    {
        // Times are kept as they are written, and served so.
        var data = JObject.Load(new JsonTextReader(new StringReader(File.ReadAllText(dataPath))) { DateParseHandling = DateParseHandling.None });
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseKestrelHttpsConfiguration().UseUrls(url);
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate =
            X509Certificate2.CreateFromPemFile(Path.Combine(AppContext.BaseDirectory, "cert.pem"), Path.Combine(AppContext.BaseDirectory, "key.pem"))));
        var app = builder.Build();

        bool Authorized(HttpRequest request) => request.Headers.Authorization.ToString() == "Bearer " + data["token"];
        var calendars = data["google"]?["calendars"]?.Cast<JObject>().ToList() ?? new List<JObject>();

        app.MapGet("/v1.0/me/calendarview", (HttpRequest request) =>
        {
            if (!Authorized(request))
                return Results.Unauthorized();

            // A range without a time zone is in UTC.
            var from = DateTime.SpecifyKind(DateTime.Parse(request.Query["startDateTime"]!), DateTimeKind.Utc);
            var to = DateTime.SpecifyKind(DateTime.Parse(request.Query["endDateTime"]!), DateTimeKind.Utc);
            return Json(new JObject { ["value"] = new JArray(Overlapping(data, from, to)) });
        });

        app.MapGet("/calendar/v3/users/me/calendarList", (HttpRequest request) => !Authorized(request)
            ? Results.Unauthorized()
            : Json(new JObject { ["items"] = new JArray(calendars.Select(c => new JObject(c.Properties().Where(p => p.Name != "events")))) }));

        app.MapGet("/calendar/v3/colors", (HttpRequest request) => !Authorized(request)
            ? Results.Unauthorized()
            : Json(new JObject { ["calendar"] = data["google"]!["colors"], ["event"] = new JObject() }));

        app.MapGet("/calendar/v3/calendars/{id}/events", (string id, HttpRequest request) =>
        {
            if (!Authorized(request))
                return Results.Unauthorized();

            var calendar = calendars.SingleOrDefault(c => (string)c["id"] == id);
            if (calendar is null)
                return Results.NotFound();

            var from = DateTimeOffset.Parse(request.Query["timeMin"]!).UtcDateTime;
            var to = DateTimeOffset.Parse(request.Query["timeMax"]!).UtcDateTime;
            return Json(new JObject { ["items"] = new JArray(calendar["events"]!.Cast<JObject>().Where(e => GoogleTime(e["start"]!) < to && GoogleTime(e["end"]!) > from)) });
        });

        app.MapPost("/EWS/Exchange.asmx", async (HttpRequest request, HttpResponse response) =>
        {
            // The client sends its Basic credentials when challenged.
            var authorization = request.Headers.Authorization.ToString();
            if (!authorization.StartsWith("Basic "))
            {
                response.Headers.WWWAuthenticate = "Basic realm=\"EWS\"";
                response.StatusCode = 401;
                return;
            }

            var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorization["Basic ".Length..])).Split(':', 2);
            var view = (await XDocument.LoadAsync(request.Body, LoadOptions.None, default)).Descendants(Messages + "CalendarView").Single();
            var answer = (string)data["users"]?[credentials[0]] != credentials[1]
                ? Error("ErrorAccessDenied", "The user name or password is not valid.")
                : FindItemResponse(Overlapping(data, (DateTime)view.Attribute("StartDate"), (DateTime)view.Attribute("EndDate"))
                    .Take((int?)view.Attribute("MaxEntriesReturned") ?? int.MaxValue));
            response.ContentType = "text/xml; charset=utf-8";
            await response.WriteAsync(new XDocument(new XElement(Soap + "Envelope", new XElement(Soap + "Body", answer))).ToString());
        });

        return app;
    }

    private static IResult Json(JObject value) => Results.Text(value.ToString(), "application/json");

    /// <summary>A Google event's time, or its date's start (UTC).</summary>
    private static DateTime GoogleTime(JToken time) =>
        time["dateTime"] is { } dateTime ? DateTimeOffset.Parse((string)dateTime!).UtcDateTime : DateTime.SpecifyKind(DateTime.Parse((string)time["date"]!), DateTimeKind.Utc);

    /// <summary>The events that overlap from..to (UTC).</summary>
    private static IEnumerable<JObject> Overlapping(JObject data, DateTime from, DateTime to) =>
        data["events"]!.Cast<JObject>().Where(e => Time(e, "start") < to.ToUniversalTime() && Time(e, "end") > from.ToUniversalTime());

    private static DateTime Time(JObject graphEvent, string name) =>
        DateTime.SpecifyKind(DateTime.Parse((string)graphEvent[name]!["dateTime"]!), DateTimeKind.Utc);

    private static XElement FindItemResponse(IEnumerable<JObject> events) =>
        ResponseMessage("Success", "NoError", "",
            new XElement(Messages + "RootFolder", new XElement(Types + "Items", events.Select(e =>
                new XElement(Types + "CalendarItem",
                    new XElement(Types + "ItemId", new XAttribute("Id", (string)e["id"]!)),
                    new XElement(Types + "Subject", (string)e["subject"]),
                    new XElement(Types + "Categories", e["categories"]?.Select(c => new XElement(Types + "String", (string)c))),
                    new XElement(Types + "Start", Time(e, "start").ToString("yyyy-MM-ddTHH:mm:ssZ")),
                    new XElement(Types + "End", Time(e, "end").ToString("yyyy-MM-ddTHH:mm:ssZ")),
                    new XElement(Types + "IsAllDayEvent", (bool?)e["isAllDay"] == true ? "true" : "false"),
                    new XElement(Types + "Location", (string)e["location"]?["displayName"]))))));

    private static XElement Error(string code, string text) => ResponseMessage("Error", code, text);

    private static XElement ResponseMessage(string responseClass, string code, string text, params object[] content) =>
        new XElement(Messages + "FindItemResponse", new XElement(Messages + "ResponseMessages",
            new XElement(Messages + "FindItemResponseMessage", new XAttribute("ResponseClass", responseClass),
                new XElement(Messages + "MessageText", text), new XElement(Messages + "ResponseCode", code), content)));
}
