/*
 * Wraps one calendar folder with a checked flag for list binding, raising PropertyChanged only
 * when a value changes.
 */
namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class OutlookCalendarModelItem : System.ComponentModel.INotifyPropertyChanged
    {
        private bool isChecked;
        private OutlookCalendarFolder outlookCalendarFolder;

        public bool IsChecked { get => isChecked;
            set
            {
                // An equal value returns early, so a repeated set raises no event.
                if (isChecked == value)
                    return;
                isChecked = value;
                OnPropertyChanged("IsChecked");
            }
        }

        public OutlookCalendarFolder OutlookCalendarFolder { get => outlookCalendarFolder;
            set
            {
                // The comparison is by reference, so assigning an equal but distinct folder object
                // still raises the event.
                if (ReferenceEquals(outlookCalendarFolder, value))
                    return;
                outlookCalendarFolder = value;
                OnPropertyChanged("OutlookCalendarFolder");
            }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Starting with an empty handler means OnPropertyChanged does not meet a null delegate
        /// before anything subscribes.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged = (sender, e) => { };
    }
}
