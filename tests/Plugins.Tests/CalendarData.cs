namespace Plugins.Tests;

/// <summary>
/// The stand-in calendar server's data for the tests: Monday 2030-01-07 and the day after (UTC), and the
/// tokens the Google plug-in has stored for its timelines "google-timeline" and "refused-timeline".
/// </summary>
public static class CalendarData
{
    /// <summary>
    /// Exchange times carry no zone and the class summary reads them as UTC, while Google times end
    /// in Z or are whole dates. e2 and g2 cross midnight, e3 is all-day, and g3 spans two days.
    /// Only "graph-token" equals the server's "token".
    /// </summary>
    public const string Json = """
    {
      "token": "graph-token",
      "users": { "ann@example.com": "secret" },
      "events": [
        { "id": "e1", "subject": "Standup", "isAllDay": false, "start": { "dateTime": "2030-01-07T09:00:00" }, "end": { "dateTime": "2030-01-07T09:15:00" },
          "location": { "displayName": "Room 4" }, "categories": [ "Team", "Daily" ] },
        { "id": "e2", "subject": "Late review", "isAllDay": false, "start": { "dateTime": "2030-01-07T23:30:00" }, "end": { "dateTime": "2030-01-08T01:00:00" },
          "location": { "displayName": "" } },
        { "id": "e3", "subject": "Holiday", "isAllDay": true, "start": { "dateTime": "2030-01-07T00:00:00" }, "end": { "dateTime": "2030-01-08T00:00:00" },
          "location": { "displayName": "" } },
        { "id": "e4", "subject": "Planning", "isAllDay": false, "start": { "dateTime": "2030-01-08T10:00:00" }, "end": { "dateTime": "2030-01-08T11:00:00" },
          "location": { "displayName": "Room 1" } }
      ],
      "google": {
        "colors": { "1": { "background": "#ac725e", "foreground": "#1d1d1d" }, "2": { "background": "#7bd148", "foreground": "#1d1d1d" } },
        "calendars": [
          { "id": "work", "summary": "Work", "colorId": "1", "backgroundColor": "#ac725e", "events": [
            { "id": "g1", "summary": "Design", "location": "Room 2", "description": "Sketches",
              "start": { "dateTime": "2030-01-07T13:00:00Z" }, "end": { "dateTime": "2030-01-07T14:00:00Z" } },
            { "id": "g2", "summary": "Night shift", "start": { "dateTime": "2030-01-07T22:00:00Z" }, "end": { "dateTime": "2030-01-08T02:00:00Z" } },
            { "id": "g3", "summary": "Conference", "start": { "date": "2030-01-07" }, "end": { "date": "2030-01-09" } },
            { "id": "g4", "summary": "Offsite", "start": { "date": "2030-01-08" }, "end": { "date": "2030-01-09" } } ] },
          { "id": "home", "summary": "Home", "colorId": "2", "backgroundColor": "#7bd148", "events": [
            { "id": "h1", "summary": "Dentist", "start": { "dateTime": "2030-01-07T08:00:00Z" }, "end": { "dateTime": "2030-01-07T09:00:00Z" } } ] }
        ]
      }
    }
    """;

    public static void StoreGoogleTokens(string contentDir)
    {
        Directory.CreateDirectory(contentDir);
        // File names follow the Google API library's file data store: the stored type's full name,
        // a dash, then the key. The token is refused only by the server, never by expiry:
        // expires_in 315360000 s is 3650 days after IssuedUtc.
        foreach (var (timelineKey, token) in new[] { ("google-timeline", "graph-token"), ("refused-timeline", "other-token") })
            File.WriteAllText(Path.Combine(contentDir, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-" + timelineKey),
                $$"""{ "access_token": "{{token}}", "token_type": "Bearer", "expires_in": 315360000, "IssuedUtc": "2030-01-01T00:00:00Z" }""");
    }
}
