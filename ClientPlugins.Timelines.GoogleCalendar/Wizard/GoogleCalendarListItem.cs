using System.ComponentModel;
using System.Windows.Media;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard;

/// <summary>A calendar of the account, listed in the wizard to be ticked.</summary>
public class GoogleCalendarListItem : INotifyPropertyChanged
{
	private bool isChecked;

	public event PropertyChangedEventHandler PropertyChanged;

	public bool IsChecked
	{
		get => isChecked;
		set
		{
			// Only IsChecked notifies, and only on a real change; the other properties are not
			// redrawn if set after binding.
			if (isChecked == value)
				return;
			isChecked = value;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
		}
	}

	public string Summary { get; set; }

	public string Id { get; set; }

	public string Description { get; set; }

	public Brush BackgroundColor { get; set; }
}
