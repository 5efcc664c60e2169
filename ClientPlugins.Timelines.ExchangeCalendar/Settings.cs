using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.ExchangeCalendar;

/// <summary>
/// The mailbox settings of one timeline. The loader and the fetcher build them per timeline; the
/// timeline's own properties hold everything read today, so this keeps nothing of its own.
/// </summary>
public class Settings
{
    public Settings(Timeline timeline)
    {
    }
}
