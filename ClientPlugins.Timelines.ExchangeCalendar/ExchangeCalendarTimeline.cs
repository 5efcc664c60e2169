/*
 * Timeline subclass whose settings are stored in the base Properties dictionary under each
 * property's own name and read back through GetPropertyValueOrDefault. A non-null AccessToken is
 * what routes the importer to the Office 365 token path.
 */
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarTimeline : Timeline
{
    public int Color
    {
        get => GetPropertyValueOrDefault<int>(nameof(Color));
        set => Properties[nameof(Color)] = value;
    }
    
    public string? AccessToken
    {
        get => GetPropertyValueOrDefault<string?>(nameof(AccessToken));
        set => Properties[nameof(AccessToken)] = value;
    }
    
    /// <summary>
    /// The token cache is stored as an int array, and ValidUntilUtc is kept as a plain string that
    /// is not parsed here.
    /// </summary>
    public int[]? SerializedTokenCache
    {
        get => GetPropertyValueOrDefault<int[]?>(nameof(SerializedTokenCache));
        set => Properties[nameof(SerializedTokenCache)] = value;
    }
    
    public string? ValidUntilUtc
    {
        get => GetPropertyValueOrDefault<string?>(nameof(ValidUntilUtc));
        set => Properties[nameof(ValidUntilUtc)] = value;
    }
    
    public string? SerializedTokenCacheFormat
    {
        get => GetPropertyValueOrDefault<string?>(nameof(SerializedTokenCacheFormat));
        set => Properties[nameof(SerializedTokenCacheFormat)] = value;
    }
    
    public string? ExchangeCalendarId
    {
        get => GetPropertyValueOrDefault<string?>(nameof(ExchangeCalendarId));
        set => Properties[nameof(ExchangeCalendarId)] = value;
    }
    
    public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName,
        Func<Timeline, string> getDefaultDisplayName)
        : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
    {
    }
}
