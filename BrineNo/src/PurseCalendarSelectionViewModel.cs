/*
 * Loads the purse calendars the logged-in user can open, in groups, and either lists them or, when
 * exactly one calendar exists, opens its calendar page in place of this page. Initialize starts
 * the load on a background task, and a tap-to-refresh command repeats it while RetryEnabled is
 * true. The request goes through SafeHttpSender with handlers for HTTP code errors, other
 * exceptions and lost connectivity. Each handler sets the shared tap-to-refresh state through
 * SetFailedRequestViewStatus, and a final callback clears IsBusy. Choosing a calendar pushes
 * PurseCalendarPage onto the flyout's detail navigation stack.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using BrineNo.Exceptions;
using BrineNo.Models;
using BrineNo.Models.Payments;
using BrineNo.Resources;
using BrineNo.Resources.Messages;
using BrineNo.RestService;
using BrineNo.Utility;
using BrineNo.ViewModels.Base;
using BrineNo.Views.Base;
using BrineNo.Views.Home;
using BrineNo.Views.Payments;
using Xamarin.Forms;
using static BrineNo.Resources.Messages.Messages;

namespace BrineNo
{
    class PurseCalendarSelectionViewModel : BaseViewModel
    {

        private ObservableCollection<ListViewGrouping<PurseCalendarListItem>> _calendarChoices;

        #region Commands
        public System.Windows.Input.ICommand GoToCalendarAsyncCommand { get; private set; }
        #endregion Commands
        #region Variables
        public int UserId { get; private set; }
        #endregion Variables

        #region Methods
        
        public PurseCalendarSelectionViewModel()
        {
            PageTitle = PurseCalendarSelection;

            TapToRefreshViewCommand = new Command(async () => await LoadCalendarSelection(), () => RetryEnabled);

            // The parameter is cast straight to a calendar item, and the command can run only
            // while no load is in progress.
            GoToCalendarAsyncCommand = new Command(async purse =>
           await GoToCalendarAsync((PurseCalendarListItem)purse), purse => IsBusy == false);

            UserId = GlobalResources.Instance.CustomerLoginData.UserID;
        }
        protected override void Initialize()
        {
            base.Initialize();
            // Initialized becomes true only after the load, and any shortcut navigation it queues,
            // has finished.
            Task.Run(async () =>
            {
                await LoadCalendarSelection();
                Initialized = true;
                return;
            });
        }

        private async Task GoToCalendarAsync(PurseCalendarListItem purse, bool removeSelectionPageFromStack = false)
        {
            // Pass true only for the single-calendar shortcut, so Back does not return to this
            // selection page.
            if (removeSelectionPageFromStack == true)
            {
                var navigation = ((FlyoutPage)Application.Current.MainPage).Detail.Navigation;
                // This is the top page before the push, and it is removed once the calendar page
                // is on the stack.
                var purseCalendarSelectionPage = navigation.NavigationStack.LastOrDefault();
                // Navigation is marshalled to the main thread because this path runs inside the
                // background task started in Initialize.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await navigation.PushAsync(new PurseCalendarPage(purse));
                    navigation.RemovePage(purseCalendarSelectionPage);
                });
            }
            else
            {
                // This is the command path, already on the UI thread, so the push is awaited
                // directly.
                await ((FlyoutPage)Application.Current.MainPage).Detail.Navigation.PushAsync(new PurseCalendarPage(purse));
            }           
        }

        public async Task LoadCalendarSelection()
        {
            // A load that is already running makes this call return at once, which stops
            // overlapping requests.
            if (IsBusy == true)
            {
                return;
            }

            IsBusy = true;

            // This hides the failure view while leaving the message and RetryEnabled unchanged.
            SetFailedRequestViewStatus(false, false);

            Func<Task<ObservableCollection<ListViewGrouping<PurseCalendarListItem>>>> asyncFunction =
                async () => await PurseCalendarService.GetPurseCalendarChoices(UserId);

            var fetchedGroups = await SafeHttpSender.SafeCallHttpFunction(
                asyncFunction,
                HandleRequestHttpCodeException,
                HandleRequestException,
                HandleFailedConnectivity,
                () => IsBusy = false);

            // A null result shows no message and falls through, which sets CalendarChoices to
            // null.
            if (fetchedGroups == null)
            {
                await Task.CompletedTask;
            }
            else if(fetchedGroups.Count == 0 )
            {
                // When there are no calendars at all, retry stays enabled so the user can tap to
                // load again.
                SetFailedRequestViewStatus(true, true, PurseCalendarSelectionNoAccountsRefreshViewMessage);
            }
            else if(fetchedGroups.Count == 1)
            {
                var group = fetchedGroups[0];
                var items = group.GetItems();
                // For example, one group with one calendar opens it directly and skips setting
                // CalendarChoices, while one group with two calendars lists both.
                if(items.Count == 1)
                {
                    // shortcut straight to the calendar when there is only one choice
                    await GoToCalendarAsync(items[0], true);
                    return;
                }
                // else continue to list the calendars on this site
            }

            // The empty case also reaches this line, leaving an empty list beneath its message.
            CalendarChoices = fetchedGroups;
        }

        private void SetFailedRequestViewStatus(bool isTapToRefreshAvailable, bool isRetryEnabled, string alternativeMessage = "")
        {
            // When the first argument is false, only TapToRefreshAvailable changes.
            if (isTapToRefreshAvailable == true)
            {
                if (isRetryEnabled == true)
                {
                    TapToRefreshViewMessage = string.IsNullOrEmpty(alternativeMessage) ?
                    PurseCalendarSelectionTapToRetryViewMessage : alternativeMessage;
                }
                else
                {
                    TapToRefreshViewMessage = string.IsNullOrEmpty(alternativeMessage) ?
                    PurseCalendarSelectionTryLaterViewMessage : alternativeMessage;
                }
                // The refresh command's availability follows the failure kind, for example false
                // after an unexpected exception.
                RetryEnabled = isRetryEnabled;
            }
            TapToRefreshAvailable = isTapToRefreshAvailable;
        }

        private void HandleRequestException(Exception exception)
        {
            SetFailedRequestViewStatus(true, false);
            // Unexpected exceptions are also reported to App Center.
            Crashes.TrackError(exception);
        }

        private void HandleRequestHttpCodeException(HttpCodeException httpCodeException)
        {
            // The HTTP exception decides whether a retry is offered.
            SetFailedRequestViewStatus(true, httpCodeException.ShouldRetry);
        }

        private void HandleFailedConnectivity()
        {
            IsFailedConnectionPopUpVisible = true;
            // Lost connectivity shows the pop-up and always allows a retry.
            SetFailedRequestViewStatus(true, true, PurseCalendarSelectionNoConnection);
        }
        #endregion Methods

        #region Properties
        public ObservableCollection<ListViewGrouping<PurseCalendarListItem>> CalendarChoices
        {
            get => _calendarChoices;
            // The setter is public, and each assignment raises a change notification even when the
            // same collection is assigned again.
            set
            {
                _calendarChoices = value;
                OnPropertyChanged(nameof(CalendarChoices));
            }
        }
        
        #endregion Properties
    }
}
