// Stand-in for the calendar servers: serves the events of a JSON data file over https on this machine.
// Usage: CalendarServer <data.json> [url, default https://127.0.0.1:5443]
var server = CalendarServer.Server.Create(args[0], args.Length > 1 ? args[1] : "https://127.0.0.1:5443");
server.Run();
