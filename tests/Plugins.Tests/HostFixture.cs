using PluginHost;
using Xunit;

namespace Plugins.Tests;

/// <summary>
/// Composes the plug-ins once for the whole run, as the example does (the Socket plug-in starts its
/// server on a fixed port), with the data folder and ApplicationData in a new temporary folder.
/// </summary>
public class HostFixture
{
    public string DataDir { get; } = Directory.CreateTempSubdirectory("plugins-tests").FullName;

    public Host Host { get; }

    public HostFixture()
    {
        // ApplicationData (where the jump lists are read) is under XDG_CONFIG_HOME on Linux.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(DataDir, "config"));
        var settingsPath = Path.Combine(DataDir, "host.json");
        File.WriteAllText(settingsPath, $$"""{ "DataDir": "{{DataDir.Replace("\\", "\\\\")}}" }""");
        Host = Host.Compose(settingsPath);
    }

    public string Run(string command)
    {
        var output = new StringWriter();
        Host.Run(command, output);
        return output.ToString().TrimEnd();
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
