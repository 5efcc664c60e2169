/*
 * Wizard page view model that creates or edits an Exchange calendar timeline which signs in with
 * Office 365 tokens. When an existing timeline is edited, OnViewLoaded copies its title, interval
 * and stored token into the credentials and runs a connection test. The test refreshes the token
 * and fetches today's calendar items, then records the outcome in IsAuthSuccess and Error. When
 * the wizard asks to advance, validation runs on the UI dispatcher, repairs the interval text and
 * saves the timeline only if the last test succeeded.
 */
using System;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Shared.AppSettings;
using System.Windows.Controls;
using System.Threading.Tasks;
using Finkit.ManicTime.Common;
using System.Windows.Media;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Logging;
using System.Windows.Threading;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public partial class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly Office365Authentication office365Authentication;
        /// <summary>
        /// Holds the token data that SaveTimeline copies into the timeline; OnViewLoaded seeds it
        /// from an edited timeline's stored token.
        /// </summary>
        private readonly Office365Credentials credentials;
        private readonly Office365CalendarService office365CalenderService;
        private readonly IPE iIpe;
        private readonly GlobalAppSettings globalAppSettings;
        /// <summary>
        /// Set when an existing timeline is loaded so the refresh call gets false; it stays set for
        /// later tests on the same page instance.
        /// </summary>
        private bool skipTokenRefresh;
        /// <summary>
        /// Update interval in seconds, held as text for the input field.
        /// </summary>
        private string updateInterval;
        private string title;
        private bool connectionStatusVisible;
        /// <summary>
        /// Gate for SaveTimeline; only a successful TestConnection sets it to true.
        /// </summary>
        private bool isAuthSuccess;
        /// <summary>
        /// Last exception from TestConnection; it is cleared at the start of each test.
        /// </summary>
        private Exception error;

        public DelegateCommand TestConnectionCommand { get; set; }

        public string UpdateInterval
        {
            get
            {
                return updateInterval;
            }
            set
            {
                // Equal values return early so bindings get no change notification; the other
                // properties here follow the same pattern.
                if (updateInterval == value)
                {
                    return;
                }
                updateInterval = value;
                OnPropertyChanged("UpdateInterval");
            }
        }

        public string Title
        {
            get
            {
                return title;
            }
            set
            {
                if (title == value)
                {
                    return;
                }
                title = value;
                OnPropertyChanged("Title");
            }
        }

        public bool ConnectionStatusVisible
        {
            get
            {
                return connectionStatusVisible;
            }
            set
            {
                if (connectionStatusVisible == value)
                {
                    return;
                }
                connectionStatusVisible = value;
                OnPropertyChanged("ConnectionStatusVisible");
            }
        }

        public bool IsAuthSuccess
        {
            get
            {
                return isAuthSuccess;
            }
            set
            {
                if (isAuthSuccess == value)
                {
                    return;
                }
                isAuthSuccess = value;
                OnPropertyChanged("IsAuthSuccess");
            }
        }

        public Exception Error
        {
            get
            {
                return error;
            }
            set
            {
                // Exceptions are compared by reference, so a new exception object always raises a
                // notification.
                if (error == value)
                {
                    return;
                }
                error = value;
                OnPropertyChanged("Error");
            }
        }


        public AddExchangeCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365Authentication authentication, Office365CalendarService office365CalenderService, IPE iIpe, GlobalAppSettings globalAppSettings)
        {
            this.timelineFactory = timelineFactory;
            this.credentials = credentials;
            this.office365Authentication = authentication;
            this.office365CalenderService = office365CalenderService;
            this.iIpe = iIpe;
            this.globalAppSettings = globalAppSettings;
            this.timelineEntityFactory = timelineEntityFactory;
            this.Name = Translation.Current["AddMicrosoftEwsCalendar"];
            this.Title = Translation.Current["AddMicrosoftEwsCalendar"];
            // Default of 600 seconds, the same value Validate falls back to.
            this.UpdateInterval = "600";
            this.HelpTopic = WebTopics.HelpAddExchangeTimeline;
            this.IsAuthSuccess = false;
            // The command is always executable, so the user can retest at any time.
            this.TestConnectionCommand = new DelegateCommand(() => this.TestConnection())
            {
                CanExecute = true,
            };
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            // Only an edit loads values and tests automatically; a new timeline stays
            // unauthenticated until the user runs the test.
            if (base.State.EditedTimeline != null)
            {
                this.Title = string.IsNullOrEmpty(base.State.EditedTimeline.DisplayName) ? Translation.Current["MicrosoftEws"] : base.State.EditedTimeline.DisplayName;
                // TotalSeconds turns, for example, a ten-minute interval into "600".
                this.UpdateInterval = base.State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
                // The cast throws InvalidCastException if the edited timeline is of another type.
                ExchangeCalendarTimeline exchangeCalendarTimeline = (ExchangeCalendarTimeline)base.State.EditedTimeline;
                if (exchangeCalendarTimeline.AccessToken != null)
                {
                    credentials.SetGlobalCredentialsFromTimelineOptions(exchangeCalendarTimeline);
                }
                // Set before the test so that this first refresh passes false.
                this.skipTokenRefresh = true;
                TestConnection();
            }
        }

        /// <summary>
        /// Runs as async void, so neither the command nor OnViewLoaded waits for it; the result
        /// reaches the view only through property notifications.
        /// </summary>
        private async void TestConnection()
        {
            Error = null;
            ConnectionStatusVisible = false;
            try
            {
                // Because of ConfigureAwait(false), the code after this await may run on a
                // thread-pool thread, so the setters below can notify from off the UI thread.
                await office365Authentication.RefreshTokenSilentlyAsync(skipTokenRefresh == false).ConfigureAwait(false);
                // The returned items are discarded; the call serves only to prove the token works,
                // and any exception counts as failure.
                await office365CalenderService.GetCalendarItems(Clock.Now().Date, Clock.Now().Date, null);
                IsAuthSuccess = true;
            }
            catch (Exception error)
            {
                Error = error;
                ApplicationLog.WriteError(error);
                IsAuthSuccess = false;
                ConnectionStatusVisible = true;
            }
        }

        /// <summary>
        /// Validation needs the UI thread, so a pool thread blocks on Dispatcher.Invoke while the
        /// wizard receives a task.
        /// </summary>
        public override Task<bool> CanMoveToNextPage()
        {
            return Task.Run(() => ValidateOnDispatcher());
        }

        /// <summary>
        /// Edits keep the timeline's own colour; new timelines get a fixed default.
        /// </summary>
        private int GetCurrentColor()
        {
            if (base.State.EditedTimeline != null)
            {
                return ((ExchangeCalendarTimeline)base.State.EditedTimeline).Color;
            }
            return ColorHelper.RgbValuesToColor(160, 23, 170);
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        /// <summary>
        /// With no next page, CanMoveToNextPage acts as the final check for this wizard.
        /// </summary>
        public override bool IsLastPage
        {
            get
            {
                return true;
            }
        }

        private bool ValidateOnDispatcher()
        {
            return System.Windows.Application.Current.Dispatcher.Invoke(() => Validate());
        }

        /// <summary>
        /// Saves the new or edited timeline with the title, the update interval, the colour and the
        /// signed-in token; without a successful connection nothing is saved and the page stays open.
        /// </summary>
        private bool SaveTimeline()
        {
            if (!this.IsAuthSuccess)
            {
                return false;
            }

            // A new timeline is made by the factory from the plugin's type name; an edit updates
            // the same object in place.
            ExchangeCalendarTimeline timeline = base.State.EditedTimeline == null
                ? (ExchangeCalendarTimeline)this.timelineFactory.Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, "")
                : (ExchangeCalendarTimeline)base.State.EditedTimeline;
            timeline.DisplayName = this.Title;
            // Validate has already replaced text that is not an integer, so "abc" ends up as 600
            // seconds here.
            timeline.UpdateInterval = TimeSpan.FromSeconds(int.Parse(this.UpdateInterval));
            timeline.Color = GetCurrentColor();
            timeline.AccessToken = credentials.AccessToken;
            // The expiry is stored as an ISO 8601 string.
            timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(credentials.ValidUntilUtc);
            // Each byte of the token cache is widened to an int; a null cache stays null.
            timeline.SerializedTokenCache = credentials.SerializedTokenCache?.Select(b => (int)b).ToArray();
            timeline.SerializedTokenCacheFormat = credentials.SerializedTokenCacheFormat;
            if (base.State.EditedTimeline == null)
            {
                base.State.AddTimeline(timeline);
            }
            else
            {
                base.State.UpdateTimeline(timeline);
            }
            return true;
        }

        private bool Validate()
        {
            // Empty or non-integer text is reset to 600 before saving, so int.Parse in
            // SaveTimeline gets a number.
            if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
            {
                UpdateInterval = "600";
            }

            if (SaveTimeline())
            {
                return true;
            }
            // A failed save shows the connection status so the user sees why the wizard did not
            // finish.
            ConnectionStatusVisible = true;
            return false;
        }
    }
}
