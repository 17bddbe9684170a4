/*
 * Loads the parents-evening meetings the logged-in user can book, grouped by site, and either
 * lists them or, when exactly one meeting exists, opens its schedule grid page directly.
 * Initialize starts the load on a background task, and a tap-to-refresh command repeats it while
 * RetryEnabled is true. The request goes through SafeHttpSender with three failure handlers, each
 * of which updates the shared tap-to-refresh message, RetryEnabled and TapToRefreshAvailable
 * through SetFailedRequestViewStatus. A final callback clears IsBusy. Choosing a listed meeting
 * pushes the grid page onto the flyout's detail navigation stack.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using BrineNo.Exceptions;
using BrineNo.Models.ParentsEvening;
using BrineNo.Resources;
using BrineNo.Resources.Messages;
using BrineNo.RestService;
using BrineNo.Utility;
using BrineNo.Views.Base;
using BrineNo.Views.Home;
using BrineNo.Views.ParentsEvening;
using Xamarin.Forms;
using BrineNo.ViewModels.Base;

namespace BrineNo
{
    class ParentsEveningMeetingSelectionViewModel : BaseViewModel
    {
        private ObservableCollection<ListViewGrouping<ParentsEveningMeetingListItem>> _meetingChoices;

        #region Commands
        public System.Windows.Input.ICommand GoToSchedulePageAsyncCommand { get; private set; }
        #endregion Commands
        #region Variables
        /// <summary>
        /// Read once from the login data in the constructor, and every later load uses this value.
        /// </summary>
        public int UserId { get; private set; }
        #endregion Variables


        #region Methods
        public ParentsEveningMeetingSelectionViewModel()
        {
            PageTitle = Messages.ParentsEveningMeetingPageTitle;

            // This command can run only while RetryEnabled is true, which
            // SetFailedRequestViewStatus sets according to the kind of failure.
            TapToRefreshViewCommand = new Command(async () => await LoadEligibleMeetings(), () => RetryEnabled);
            GoToSchedulePageAsyncCommand = new Command(async pressedObj =>
            {
                // Any parameter that is not a meeting list item is ignored.
                if (pressedObj is ParentsEveningMeetingListItem meeting)
                {
                    await GoToSchedulePage(meeting);
                }
            },
            meeting => IsBusy == false);
            UserId = GlobalResources.Instance.CustomerLoginData.UserID;
        }

        protected override void Initialize()
        {
            base.Initialize();
            // The load runs off the calling thread. Initialized is set only after it finishes,
            // including when the single-meeting shortcut has queued its navigation.
            Task.Run(async () =>
            {
                await LoadEligibleMeetings();
                Initialized = true;
                return;
            });
        }

        private async Task LoadEligibleMeetings()
        {
            // IsBusy also acts as a reentrancy guard, so a refresh tap during a running load is
            // dropped rather than queued.
            if (IsBusy == true)
            {
                return;
            }

            IsBusy = true;

            // This hides any earlier failure view before the new request. Because the first
            // argument is false, the message and RetryEnabled keep their old values.
            SetFailedRequestViewStatus(false, false);

            Func<Task<ObservableCollection<ListViewGrouping<ParentsEveningMeetingListItem>>>> asyncFunction =
                async () => await ParentsEveningService.GetEligibleMeetings(UserId);

            var fetchedSiteGroups = await SafeHttpSender.SafeCallHttpFunction(
                asyncFunction,
                HandleGenericHttpError,
                HandleGenericException,
                HandleFailedConnection,
                () => IsBusy = false);

            // Null and empty both count as zero here but are treated differently below. Null shows
            // no message, while an empty collection shows the none-available message with retry
            // off.
            int groupCount = fetchedSiteGroups?.Count ?? 0;
            // A null result falls through to the final assignment, so MeetingChoices becomes null.
            if(fetchedSiteGroups == null)
            {
                await Task.CompletedTask;
            }
            else if(groupCount <= 0)
            {
                SetFailedRequestViewStatus(true, false, Messages.ParentsEveningSelectionNoneTryLaterViewMessage);
            }
            else if (groupCount == 1)
            {
                var group = fetchedSiteGroups[0];
                var items = group.GetItems();

                // For example, one site with one meeting goes straight to its grid and never sets
                // MeetingChoices, while one site with three meetings falls through and lists all
                // three.
                if(items.Count == 1)
                {
                    // shortcut due to there being only this one option
                    await GoToSchedulePage(items[0], true);
                    return;
                }
                // else continue to list meetings on this site
            }

            // The empty case also reaches this line, leaving an empty list under the failure
            // message.
            MeetingChoices = fetchedSiteGroups;            
        }

        private void HandleFailedConnection()
        {
            // Unlike the other handlers, this one also shows the connection pop-up and always
            // leaves retry enabled.
            IsFailedConnectionPopUpVisible = true;
            SetFailedRequestViewStatus(true, true, Messages.ParentsEveningMeetingSelectionNoConnection);
        }

        private void HandleGenericException(Exception e)
        {
            SetFailedRequestViewStatus(true, false);
            // Unexpected exceptions are reported to App Center, but HTTP code errors are not.
            Crashes.TrackError(e);
        }

        private void HandleGenericHttpError(HttpCodeException e)
        {
            // The exception itself decides whether tapping to refresh is offered.
            SetFailedRequestViewStatus(true, e.ShouldRetry);
        }

        private static async Task GoToSchedulePage(ParentsEveningMeetingListItem meeting, bool removeSelectionPageFromStack = false)
        {
            // Pass true only for the automatic shortcut, so the selection page does not stay
            // beneath the grid page.
            if(removeSelectionPageFromStack == true)
            {
                var navigation = ((FlyoutPage)Application.Current.MainPage).Detail.Navigation;
                // This page is captured before the push, so it is whatever was on top at that
                // moment. Removing it afterwards makes Back skip it.
                var parentsEveningMeetingSelectionPage = navigation.NavigationStack.LastOrDefault();
                // Navigation is marshalled to the main thread because this path is reached from
                // the background task started in Initialize. The method returns before the push
                // completes.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await navigation.PushAsync(new ParentsEveningMeetingGridPage(meeting.SiteId, meeting.ParentsEveningMeetingId));
                    navigation.RemovePage(parentsEveningMeetingSelectionPage);
                });
            }
            else
            {
                // This is the command path, which is already on the UI thread, so the push is
                // awaited directly.
                await ((FlyoutPage)Application.Current.MainPage).Detail.Navigation.PushAsync(new ParentsEveningMeetingGridPage(meeting.SiteId, meeting.ParentsEveningMeetingId));
            }            
        }

        private void SetFailedRequestViewStatus(bool isTapToRefreshAvailable, bool isRetryEnabled, string alternativeMessage = "")
        {
            // When the first argument is false, only TapToRefreshAvailable changes, and the
            // message and RetryEnabled stay as they were.
            if(isTapToRefreshAvailable == true)
            {
                if (isRetryEnabled == true)
                {
                    // For example, (true, true) with no message shows the tap-to-retry text and
                    // lets the refresh command run.
                    TapToRefreshViewMessage = string.IsNullOrEmpty(alternativeMessage) ?
                    Messages.ParentsEveningSelectionTapToRetryViewMessage : alternativeMessage;
                }
                else
                {
                    TapToRefreshViewMessage = string.IsNullOrEmpty(alternativeMessage) ?
                    Messages.ParentsEveningSelectionTryLaterViewMessage : alternativeMessage;
                }
                RetryEnabled = isRetryEnabled;
            }
            TapToRefreshAvailable = isTapToRefreshAvailable;
        }

        #endregion Methods

        #region Properties
        public ObservableCollection<ListViewGrouping<ParentsEveningMeetingListItem>> MeetingChoices
        {
            get => _meetingChoices;
            private set
            {
                _meetingChoices = value;
                OnPropertyChanged(nameof(MeetingChoices));
            }
        }
        #endregion Properties
    }
}
