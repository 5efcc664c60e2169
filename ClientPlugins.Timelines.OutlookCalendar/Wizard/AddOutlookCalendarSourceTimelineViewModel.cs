using System;
using System.Linq;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    /// <summary>
    /// The only page of the wizard that adds or edits an Outlook calendar timeline: its title, the Outlook
    /// calendar folders to read, ticked, and whether categories group the activities.
    /// </summary>
    public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private string title;
        private bool useCategories;
        /// <summary>
        /// Starts empty, so when Outlook cannot be read, saving finds no ticked calendar and
        /// reports that instead of failing on null.
        /// </summary>
        private OutlookCalendarModelItem[] calendarList = new OutlookCalendarModelItem[0];
        private Exception error;

        public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory)
        {
            this.timelineFactory = timelineFactory;
            // Both get the same translated text; for an edited timeline, Title is replaced by its
            // name when the view loads.
            this.Name = Translation.Current["AddOutlookCalendar"];
            this.Title = Translation.Current["AddOutlookCalendar"];
        }

        public string Title
        {
            get => title;
            set
            {
                if (title == value)
                    return;
                title = value;
                OnPropertyChanged("Title");
            }
        }

        public bool UseCategories
        {
            get => useCategories;
            set
            {
                if (useCategories == value)
                    return;
                useCategories = value;
                OnPropertyChanged("UseCategories");
            }
        }

        public OutlookCalendarModelItem[] CalendarList
        {
            get => calendarList;
            set
            {
                if (calendarList == value)
                    return;
                calendarList = value;
                OnPropertyChanged("CalendarList");
            }
        }

        public Exception Error
        {
            get => error;
            set
            {
                if (error == value)
                    return;
                error = value;
                OnPropertyChanged("Error");
            }
        }

        /// <summary>
        /// Lists Outlook's calendar folders, those of an edited timeline ticked; without Outlook the
        /// list stays empty and the error is shown.
        /// </summary>
        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            // Null when a timeline is being added rather than edited.
            var timeline = (OutlookCalendarTimeline)base.State.EditedTimeline;
            if (timeline != null)
            {
                this.Title = timeline.DisplayName;
                this.UseCategories = timeline.UseCategories;
            }

            try
            {
                // Folders are matched to the timeline's calendars by Id, so a saved calendar that
                // Outlook no longer lists is not shown, and it is dropped on the next save.
                this.CalendarList = OutlookCalendarImporter.GetAllCalendarFolders()
                    .Select(folder => new OutlookCalendarModelItem
                    {
                        OutlookCalendarFolder = folder,
                        IsChecked = timeline != null && timeline.OutlookCalendars.Any(c => c.OutlookCalendarId == folder.Id)
                    })
                    .ToArray();
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                this.Error = ex;
            }
        }

        public override Task<bool> CanMoveToNextPage()
        {
            // The timeline is saved when leaving the page; false keeps the wizard on this page.
            return Task.FromResult(SaveTimeline());
        }

        /// <summary>
        /// Saves the new or edited timeline with the ticked calendars, each coloured by its name. At least
        /// one calendar must be ticked; otherwise the page reports it and stays open.
        /// </summary>
        private bool SaveTimeline()
        {
            var ticked = this.CalendarList.Where(it => it.IsChecked).ToArray();
            if (!ticked.Any())
            {
                this.Error = new ArgumentException("Client_TimelineRegistration_WarningOutlookCalendarNotSelected");
                return false;
            }

            // The factory gets an empty name, so the display name is set just below.
            var timeline = base.State.EditedTimeline == null
                ? (OutlookCalendarTimeline)this.timelineFactory.Create(OutlookCalendarPlugin.TimelineTypeName, "")
                : (OutlookCalendarTimeline)base.State.EditedTimeline;
            // An empty title falls back to the default name, so the timeline never gets a blank
            // one.
            timeline.DisplayName = string.IsNullOrEmpty(this.Title) ? Translation.Current["AddOutlookCalendar"] : this.Title;
            timeline.UseCategories = this.UseCategories;
            // Replaces the earlier list entirely, so calendars that were unticked are removed from
            // the timeline.
            timeline.OutlookCalendars = ticked.Select(it => new OutlookCalendar
            {
                Name = it.OutlookCalendarFolder.Name,
                OutlookCalendarId = it.OutlookCalendarFolder.Id,
                Color = RandomColorGenerator.GetRandomColor(it.OutlookCalendarFolder.Name)
            }).ToList();

            // Adds a new timeline once, and updates an edited one in place.
            if (base.State.EditedTimeline == null)
                base.State.AddTimeline(timeline);
            else
                base.State.UpdateTimeline(timeline);

            return true;
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            // There is no further page: this page saves and ends the wizard.
            return null;
        }

        public override bool IsLastPage => true;
    }
}
