using PluginHost;
using Xunit;

namespace Plugins.Tests;

/// <summary>
/// Composes the plug-ins once for the whole run, as the example does (the Socket plug-in starts its
/// server on a fixed port), with the data folder and ApplicationData in a new temporary folder, and the
/// stand-in calendar server started on a free port with the data of CalendarData.
/// </summary>
public class HostFixture
{
    public string DataDir { get; } = Directory.CreateTempSubdirectory("plugins-tests").FullName;

    public Host Host { get; }

    public HostFixture()
    {
        // ApplicationData (where the jump lists are read) is under XDG_CONFIG_HOME on Linux.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(DataDir, "config"));
        var calendarData = Path.Combine(DataDir, "calendar.json");
        File.WriteAllText(calendarData, CalendarData.Json);
        var server = CalendarServer.Server.Create(calendarData, "https://127.0.0.1:0");
        server.StartAsync().Wait();
        var serverAddress = server.Urls.First() + "/";
        Environment.SetEnvironmentVariable("EXCHANGE_GRAPH_ADDRESS", serverAddress);
        Environment.SetEnvironmentVariable("EXCHANGE_EWS_ADDRESS", serverAddress + "EWS/Exchange.asmx");
        Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_ADDRESS", serverAddress + "calendar/v3/");
        CalendarData.StoreGoogleTokens(Path.Combine(DataDir, "Plugins", "ClientPlugins.Timelines.GoogleCalendar"));

        var settingsPath = Path.Combine(DataDir, "host.json");
        File.WriteAllText(settingsPath, $$"""{ "DataDir": "{{DataDir.Replace("\\", "\\\\")}}" }""");
        Host = Host.Compose(settingsPath);
    }

    /// <summary>Writes a timeline file of these values and gives its path.</summary>
    public string TimelineFile(string json)
    {
        var path = Path.Combine(DataDir, Guid.NewGuid() + ".json");
        File.WriteAllText(path, json);
        return path;
    }

    public string Run(string command)
    {
        var output = new StringWriter();
        Host.Run(command, output);
        return output.ToString().TrimEnd('\r', '\n');
    }

    /// <summary>Runs the command and gives its answer and what the plug-ins logged meanwhile.</summary>
    public (string Output, string Log) RunLogged(string command)
    {
        var log = new StringWriter();
        var error = Console.Error;
        Console.SetError(log);
        try
        {
            return (Run(command), log.ToString());
        }
        finally
        {
            Console.SetError(error);
        }
    }
}

[CollectionDefinition(Name)]
public class HostCollection : ICollectionFixture<HostFixture>
{
    public const string Name = "host";
}
