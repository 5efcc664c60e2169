/*
 * Drives the one wizard page that connects a Google Calendar timeline and chooses which calendars
 * it shows. For a new timeline, the authorize command signs in interactively under a random key
 * made for this page, then loads the calendar list. For an existing timeline, the list is loaded
 * when the view loads, using the timeline's stored key, and its saved calendars are pre-ticked.
 * When the wizard tries to finish, CanMoveToNextPage builds or updates the timeline from the title
 * and the ticked calendars on the UI thread, then adds it to the wizard state or updates it there.
 * The sign-in's cancellation source is shared with OnCancel, so cancelling can stop a running
 * sign-in.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Google.Apis.Auth.OAuth2;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory _timelineFactory;
        private readonly GoogleCalendarService _googleCalendarService;

        private DelegateCommand _authorizeCommand;
        private string _title;
        private bool _connectionStatusVisible;
        private Exception _error;
        private GoogleCalendarListItem[] _calendarList;
        private bool _calendarListVisible;
        private UserCredential _credential;
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// A fresh random key for each page instance. It names the credential at sign-in, keys the
        /// calendar list fetch and becomes the TimelineKey of a new timeline, so all three use the
        /// same value.
        /// </summary>
        private readonly string _userName = Guid.NewGuid().ToString();

        public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory,
            GoogleCalendarService googleCalendarService)
        {
            _timelineFactory = timelineFactory;
            _googleCalendarService = googleCalendarService;
            Name = Translation.Current["Client_AddGoogleCalendarTimeline_TitlePage"];
            Title = Translation.Current["Client_AddGoogleCalendarTimeline_TitlePage"];
            HelpTopic = WebTopics.HelpAddGoogleTimeline;
            AuthorizeCommand = new DelegateCommand(OnAuthorize);
        }

        public DelegateCommand AuthorizeCommand
        {
            get { return _authorizeCommand;  }
            private set { _authorizeCommand = value; }
        }

        public string Title
        {
            get { return _title; }
            set
            {
                if (_title == value)
                    return;

                _title = value;
                OnPropertyChanged("Title");
            }
        }

        public bool ConnectionStatusVisible
        {
            get { return _connectionStatusVisible; }
            set
            {
                if (_connectionStatusVisible == value)
                    return;

                _connectionStatusVisible = value;
                OnPropertyChanged("ConnectionStatusVisible");
                // Bindings on ConnectionStatus are refreshed too whenever the visibility changes.
                OnPropertyChanged("ConnectionStatus");
            }
        }

        public Exception Error
        {
            get { return _error; }
            set
            {
                if (_error == value)
                    return;

                _error = value;
                OnPropertyChanged("Error");
                // Each assignment of a different value shows the error to the user. Assigning the
                // field directly skips both the notification and the display.
                ViewHelper.ShowError(WindowHost, _error);
            }
        }

        public GoogleCalendarListItem[] CalendarList
        {
            get { return _calendarList; }
            set
            {
                if (_calendarList == value)
                    return;

                _calendarList = value;
                OnPropertyChanged("CalendarList");
            }
        }

        public bool CalendarListVisible
        {
            get { return _calendarListVisible; }
            set
            {
                if (_calendarListVisible == value)
                    return;

                _calendarListVisible = value;
                OnPropertyChanged("CalendarListVisible");
            }
        }

        public bool ConnectionSuccessful
        {
            // Editing an existing timeline counts as connected without a credential, while a new
            // one needs a credential from sign-in. In both cases any recorded error makes this
            // false.
            get { return (State.EditedTimeline != null || _credential != null) && Error == null; }
        }

        public override async void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            // Authorize stays enabled only for a new timeline. An existing one reloads its
            // calendars with its stored key instead.
            var isNewTimeline = State.EditedTimeline == null;
            if (!isNewTimeline)
            {
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                    ? Translation.Current["Client_AddGoogleCalendarTimeline_TitlePage"]
                    : State.EditedTimeline.DisplayName;
                try
                {
                    await FetchCalendarList();
                }
                catch (Exception ex)
                {
                    Error = ex;
                }
            }
            AuthorizeCommand.CanExecute = isNewTimeline;
        }

        private async void OnAuthorize()
        {
            try
            {
                IsRefreshing = true;
                // A new attempt starts without the error of an earlier one.
                _error = null;
                // OnCancel acts on this source while it is set. The finally block clears it, so
                // cancelling has no effect once sign-in ends.
                _cancellationTokenSource = new CancellationTokenSource();
                ShowCancelButton = true;
                // The return value is ignored. A null credential leaves ConnectionSuccessful
                // false.
                await AuthenticateInteractively(_cancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Any other failure drops the credential, so ConnectionSuccessful turns false. A
                // cancellation, caught above, raises no error and leaves _credential as it was.
                _credential = null;
                Error = ex;
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                _cancellationTokenSource = null;
            }

            try
            {
                // Only a signed-in key is used: after a failed or cancelled sign-in the fetch
                // would start another interactive sign-in.
                if (_credential != null)
                    await FetchCalendarList();
            }
            catch (Exception ex)
            {
                Error = ex;
            }

            // ConnectionSuccessful is computed, so it is announced by hand once both the sign-in
            // and the fetch have settled.
            OnPropertyChanged("ConnectionSuccessful");

            ConnectionStatusVisible = true;
        }

        private async Task FetchCalendarList()
        {
            // A null EditedTimeline means a new timeline, so the list is fetched under the page's
            // key. Otherwise the stored key is used and earlier choices are pre-ticked: saved ids
            // {x, z} against a list of x, y, z tick x and z.
            var timeline = (GoogleCalendarTimeline)State.EditedTimeline;
            if (timeline == null)
            {
                CalendarList = await _googleCalendarService.GetCalendarList(_userName);
            }
            else
            {
                CalendarList = await _googleCalendarService.GetCalendarList(timeline.TimelineKey);
                if (timeline.CalendarsToShow != null)
                {
                    CalendarList.Each(it =>
                    {
                        if (timeline.CalendarsToShow.Contains(it.Id))
                        {
                            it.IsChecked = true;
                        }
                    });
                }
            }
            // The list is shown only after a fetch succeeds; an exception from the service skips
            // this line.
            CalendarListVisible = true;
        }

        private async Task<bool> AuthenticateInteractively(CancellationToken cancellationToken)
        {
            _credential = await _googleCalendarService.GetCredentialsAsync(_userName, cancellationToken);
            return _credential != null;
        }

        private bool AuthenticateSilent()
        {
            // Called from a thread-pool task, so the work is sent to the UI thread and waited on
            // there. It sets bound properties, shows errors and changes the wizard state.
            return Application.Current.Dispatcher.Invoke(() => TryAuthenticateSilent());
        }

        private bool TryAuthenticateSilent()
        {
            // The status is hidden first; the error path below shows it again.
            ConnectionStatusVisible = false;

            // A new timeline with no sign-in yet cannot finish. False is returned and no error is
            // shown.
            if (State.EditedTimeline == null && _credential == null)
                return false;

            GoogleCalendarTimeline gTimeline;
            if (State.EditedTimeline == null)
            {
                // A new timeline gets an empty source address and the page's key, matching the
                // credential stored at sign-in.
                gTimeline = (GoogleCalendarTimeline)_timelineFactory.Create(GoogleCalendarPlugin.TimelineTypeName, "");
                gTimeline.SourceTypeName = GoogleCalendarPlugin.SourceTypeName;
                gTimeline.SourceAddress = "";
                gTimeline.TimelineKey = _userName;
            }
            else
                gTimeline = (GoogleCalendarTimeline)State.EditedTimeline;

            // An empty title falls back to the default page title, and the timeline is set to
            // refresh every minute.
            gTimeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["Client_AddGoogleCalendarTimeline_TitlePage"] : Title;
            gTimeline.UpdateInterval = TimeSpan.FromMinutes(1.0);
            // A list that was never fetched counts as empty. With three listed calendars of which
            // two are ticked, calendarsToShow holds those two, and only their ids are saved.
            var calendarsToShow = (CalendarList ?? new GoogleCalendarListItem[0]).Where(it => it.IsChecked).ToArray();
            // At least one calendar must be ticked, and none is when the list could not be
            // fetched. Otherwise the page reports the error and stays open.
            if (!calendarsToShow.Any())
            {
                Error = new ArgumentException("Client_TimelineRegistration_WarningGoogleCalendarPluginSession");
                ConnectionStatusVisible = true;
                return false;
            }

            gTimeline.CalendarsToShow = calendarsToShow.Select(it => it.Id).ToArray();
            // The same null check as above decides whether the wizard state gains a new timeline
            // or has the edited one updated.
            if (State.EditedTimeline == null)
                State.AddTimeline(gTimeline);
            else
                State.UpdateTimeline(gTimeline);

            return true;
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            // This is the only page, so there is no next one and IsLastPage is true.
            return null;
        }

        public override bool IsLastPage => true;

        protected override void OnCancel()
        {
            // Acts only while a sign-in runs: it cancels that sign-in and closes the wizard with
            // Cancel. At other times this override does nothing.
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
                base.OnCloseRequested(MessageButtons.Cancel);
            }
        }

        public override async Task<bool> CanMoveToNextPage()
        {
            // StartNew runs AuthenticateSilent off the UI thread, and it then blocks on the
            // dispatcher. A false result keeps the wizard on this page.
            return await Task.Factory.StartNew(() => AuthenticateSilent());
        }
    }
}
