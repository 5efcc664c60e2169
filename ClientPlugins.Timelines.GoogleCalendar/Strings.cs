namespace ClientPlugins.Timelines.GoogleCalendar;

/// <summary>
/// The plug-in's texts and the Google app registration it signs in with: put your own OAuth client's
/// secret in credentialsKey1 and its id in credentialsKey2.
/// </summary>
public static class Strings
{
	/// <summary>The OAuth client secret.</summary>
	public const string credentialsKey1 = "";

	/// <summary>The OAuth client id.</summary>
	public const string credentialsKey2 = "";

	/// <summary>The application name sent with the Calendar API requests.</summary>
	public const string productName = "GoogleCalendarTimeline";

	/// <summary>The error shown when the sign-in is refused its arguments (such as a missing client id).</summary>
	public const string googleCalendarPath = "Google Calendar sign-in failed: set the OAuth client id and secret in Strings.";
}
