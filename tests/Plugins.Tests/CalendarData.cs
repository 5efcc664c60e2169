namespace Plugins.Tests;

/// <summary>The stand-in calendar server's data for the tests: Monday 2030-01-07 and the day after (UTC).</summary>
public static class CalendarData
{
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
      ]
    }
    """;
}
