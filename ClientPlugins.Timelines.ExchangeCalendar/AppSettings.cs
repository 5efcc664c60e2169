using Finkit.ManicTime.Common;

namespace ClientPlugins.Timelines.ExchangeCalendar;

/// <summary>
/// The plug-in's settings. A service address is read from the environment variable named beside it
/// when that is set (a run points it at a server on this machine), else it is the service's own.
/// </summary>
public class AppSettings
{
    public static AppSettings Default { get; } = new AppSettings();

    /// <summary>The timeline property that holds the user name of a mailbox read through EWS.</summary>
    public string Office365UsernameSetting => "Office365Username";

    /// <summary>The timeline property that holds that mailbox's password.</summary>
    public string Office365PasswordSetting => "Office365Password";

    /// <summary>The Graph service's base address (EXCHANGE_GRAPH_ADDRESS).</summary>
    public string GraphAddress => Environment.GetEnvironmentVariable("EXCHANGE_GRAPH_ADDRESS") ?? "https://graph.microsoft.com/";

    /// <summary>The EWS service's address (EXCHANGE_EWS_ADDRESS).</summary>
    public string EwsAddress => Environment.GetEnvironmentVariable("EXCHANGE_EWS_ADDRESS") ?? $"https://{WebTopics.CompanyName}.outlook.com/EWS/Exchange.asmx";
}
