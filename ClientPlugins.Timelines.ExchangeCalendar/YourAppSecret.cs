namespace ClientPlugins.Timelines.ExchangeCalendar;

/// <summary>
/// The app registration the Office 365 sign-in uses: put your own registration's client id here
/// (its redirect URI and the calendar scope are the ones the sign-in code uses).
/// </summary>
public static class YourAppSecret
{
    public const string ClientId = "";

    public const string RedirectUri = "http://localhost:56789";

    public static readonly string[] Scopes = { "Calendars.Read" };
}
