using PluginHost;

// Usage: PluginHost [--settings host.json] [command ...]
// With a command in the arguments it runs that one; else it reads commands, one a line, until "quit".
var settingsPath = args.Length >= 2 && args[0] == "--settings" ? args[1] : null;
var command = string.Join(' ', settingsPath is null ? args : args.Skip(2));

var host = Host.Compose(settingsPath);
if (command.Length > 0)
{
    host.Run(command, Console.Out);
    return;
}

string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
    host.Run(line, Console.Out);
