/*
 * Lets the user choose a code for one purse calendar session on one day. Initialize loads the
 * available choices from PurseCalendarService in the background, and the submit command posts the
 * chosen code and branches on the numeric result. Success, conflict, forbidden and full-session
 * outcomes return to the first PurseCalendarPage, and success, conflict and forbidden also notify
 * listeners through MessagingCenter. Other failures drive the base view model's retry popup or
 * tap-to-refresh view. A load or submit that starts while IsBusy is true is ignored, and on
 * success the shared sessionRequest is updated in place.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Microsoft.AppCenter.Crashes;
using BrineNo.Models.Payments;
using BrineNo.Models.Payments.Calendar;
using BrineNo.Exceptions;
using BrineNo.Resources;
using BrineNo.Resources.Messages;
using BrineNo.RestService;
using BrineNo.Utility;
using BrineNo.ViewModels.Base;
using BrineNo.Views.Base;
using BrineNo.Views.Home;
using BrineNo.Views.Payments;

namespace BrineNo.ViewModels.Payments
{
    public class PurseCalendarSessionChoiceViewModel : BaseViewModel
    {
        private int month;
        private int year;
        private readonly int purseId;
        private readonly string purseName;
        private readonly int siteId;
        private readonly int siteCustomerId;
        private readonly int accountId;
        
        private PurseCalendarSessionChoices purseCalendarSessionChoices;

        /// <summary>
        /// Supplies the session id, the day of the month and the current session data. It is the
        /// same object passed to CALENDAR_CHOICE_SUCCEEDED subscribers, and its SessionData is
        /// replaced on a successful submit.
        /// </summary>
        private readonly PurseCalendarSessionRequest sessionRequest;

        /// <summary>
        /// Kept so the retry popup can resubmit exactly the choice that failed.
        /// </summary>
        private PurseCalendarSessionCodeChoice lastChoice;

        private string menuFooter;

        public PurseCalendarSessionChoiceViewModel(int siteId, int siteCustomerId, int accountId, int month, int year, int purseId, string purseName, PurseCalendarSessionRequest sessionRequest)
        {
            this.siteId = siteId;
            this.siteCustomerId = siteCustomerId;
            this.accountId = accountId;
            this.purseId = purseId;
            this.purseName = purseName;
            this.sessionRequest = sessionRequest;
            this.month = month;
            this.year = year;

            SubmitSessionCodeRequest = new Command(async obj => await SubmitSessionCodeChoiceAsync((PurseCalendarSessionCodeChoice)obj));
        }

        protected override void Initialize()
        {
            base.Initialize();
            // Runs on the thread pool and is not awaited, so Initialize returns before any choices
            // arrive, and the property setters in the load run on that background thread.
            Task.Run(async () => await LoadCalendarSessionChoicesAsync());
        }

        public ICommand SubmitSessionCodeRequest { get; protected set; }

        private async Task LoadCalendarSessionChoicesAsync()
        {
            if (!IsBusy)
            {
                // Don't show the popup on pull to refresh
                TapToRefreshAvailable = false;

                IsBusy = true;
                var sessionCodeResult = await SafeHttpSender.SafeCallHttpFunction(() =>
                    PurseCalendarService.GetSessionChoicesAsync(siteId, siteCustomerId, accountId, purseId, sessionRequest.SessionId, sessionRequest.DayOfMonth, month, year),
                    HandleHttpCallFailureLoadingCodes,
                    HandleCallExceptionLoadingCodes,
                    HandleFailedConnectivity,
                    () => { });

                // A null result leaves the previously loaded choices and footer unchanged. The
                // failure handlers have already updated the UI by this point.
                if (sessionCodeResult != null)
                {
                    PurseCalendarSessionChoices = sessionCodeResult;
                    MenuFooter = sessionCodeResult.MenuFooter;
                }

                // Cleared whatever the outcome, so the tap-to-refresh command set by the load
                // failure handler can run the load again.
                IsBusy = false;
            }
        }

        private async Task SubmitSessionCodeChoiceAsync(PurseCalendarSessionCodeChoice sessionCodeChoice)
        {
            if (!IsBusy)
            {
                IsBusy = true;

                // The DateTime constructor throws if the day does not exist in the month, for
                // example day 31 in month 4. OldSessionCode is null when the session has no
                // existing data.
                var sessionCodeRequest = new SessionCodeRequest
                {
                    PurseId = purseId,
                    SessionId = sessionRequest.SessionId,
                    SessionDate = new DateTime(year, month, sessionRequest.DayOfMonth),
                    SessionCode = sessionCodeChoice.Code,
                    OldSessionCode = sessionRequest.SessionData?.Code
                };

                // Stored before the call so HandleHttpCallFailureSubmittingCodeChoice can pass it
                // as the retry popup's command parameter.
                lastChoice = sessionCodeChoice;
                var resultValue = await SafeHttpSender.SafeCallHttpFunction(() => 
                    PurseCalendarService.SubmitSessionCodeRequestAsync(siteId, accountId, sessionCodeRequest),
                    HandleHttpCallFailureSubmittingCodeChoice,
                    HandleCallExceptionSubmittingCodeChoice,
                    HandleFailedConnectivity,
                    () => { });

                // Result 1 means success, 2 a generic failure, 3 a conflict, 4 a negative balance
                // and 5 a full session. Any other value takes no action here.
                switch (resultValue)
                {
                    case 1:
                        // Succeeded submitting the request - update the session data and return to the calendar
                        sessionRequest.SessionData = string.IsNullOrWhiteSpace(sessionCodeChoice.Code) 
                            ? null 
                            : new PurseCalendarSessionData
                            {
                                Code = sessionCodeChoice.Code,
                                Colour = sessionCodeChoice.Colour,
                                TextColour = sessionCodeChoice.TextColour,
                                CanChange = true
                            };
                        // Sent before navigating back so the calendar receives the updated request
                        // while it is still the page returned to.
                        MessagingCenter.Send(this, AppConstants.CALENDAR_CHOICE_SUCCEEDED, sessionRequest);
                        await ReturnToCalendar();
                        break;
                    case 2:
                        HandleGenericFailureSubmittingCodeChoice();
                        break;
                    case 3:
                        MessagingCenter.Send(this, AppConstants.CALENDAR_CHOICE_CONFLICT);
                        // The alert and the navigation are posted to the main thread and not
                        // awaited, so IsBusy is cleared before the user dismisses the alert.
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await App.Current.MainPage.DisplayAlert("", Messages.PurseCalendarChoiceConflictError, Messages.AlertOK);
                            await ReturnToCalendar();
                        });
                        break;
                    case 4:
                        // Negative balance error
                        await App.Current.MainPage.DisplayAlert("", string.Format(Messages.PurseCalendarChoiceNegativeBalanceError, purseName, sessionCodeChoice.Description), Messages.AlertOK);
                        break;
                    case 5:
                        // Session Full error
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await App.Current.MainPage.DisplayAlert("", Messages.PurseCalendarChoiceSessionFullError, Messages.AlertOK);
                            await ReturnToCalendar();
                        });
                        break;
                    default:
                        break;
                }

                IsBusy = false;
            }
        }

        /// <summary>
        /// A Forbidden status notifies listeners and returns to the calendar. A retryable failure
        /// shows the retry popup wired to the submit command with lastChoice. Any other failure
        /// shows the same popup with retry disabled.
        /// </summary>
        private void HandleHttpCallFailureSubmittingCodeChoice(HttpCodeException e)
        {
            if (e.StatusCode == HttpStatusCode.Forbidden)
            {
                MessagingCenter.Send(this, AppConstants.CALENDAR_CHOICE_FORBIDDEN);

                Device.BeginInvokeOnMainThread(async () =>
                {
                    await ReturnToCalendar();
                });

                return;
            }
            else if (e.ShouldRetry)
            {
                // Show custom "Retry" popup
                IsRetryVisible = true;
                RetryEnabled = true;
                RetryMessage = Messages.PurseCalendarChoiceRetryError;
                RetryPopupCommand = SubmitSessionCodeRequest;
                RetryPopupCommandParameter = lastChoice;
            }
            else
            {
                // Show generic error popup with back button
                IsRetryVisible = true;
                RetryEnabled = false;
                RetryMessage = Messages.PurseCalendarChoiceError;
            }
        }

        private void HandleCallExceptionSubmittingCodeChoice(Exception e)
        {
            Crashes.TrackError(e);
            HandleGenericFailureSubmittingCodeChoice();
        }

        private void HandleGenericFailureSubmittingCodeChoice()
        {
            IsRetryVisible = true;
            RetryEnabled = false;
            RetryMessage = Messages.PurseCalendarChoiceError;
        }

        /// <summary>
        /// Load failures use the tap-to-refresh view instead of the retry popup. A Forbidden status
        /// is handled the same way as during a submit.
        /// </summary>
        private void HandleHttpCallFailureLoadingCodes(HttpCodeException e)
        {
            if (e.StatusCode == HttpStatusCode.Forbidden)
            {
                MessagingCenter.Send(this, AppConstants.CALENDAR_CHOICE_FORBIDDEN);

                Device.BeginInvokeOnMainThread(async () =>
                {
                    await ReturnToCalendar();
                });

                return;
            }
            else if (e.ShouldRetry)
            {
                // Show custom "Tap To Refresh" view
                IsRetryVisible = false;
                RetryEnabled = true;
                TapToRefreshAvailable = true;
                TapToRefreshViewMessage = Messages.PurseCalendarChoiceLoadRetryError;
                // Builds a new command on each retryable failure. It reruns the load, and the load
                // switches TapToRefreshAvailable off again as it starts.
                TapToRefreshViewCommand = new Command(async () => await LoadCalendarSessionChoicesAsync());
            }
            else
            {
                HandleGenericFailureLoadingCodes();
            }
        }

        private void HandleCallExceptionLoadingCodes(Exception e)
        {
            Crashes.TrackError(e);
            HandleGenericFailureLoadingCodes();
        }

        private void HandleGenericFailureLoadingCodes()
        {
            IsRetryVisible = false;
            RetryEnabled = false;
            TapToRefreshAvailable = true;
            TapToRefreshViewMessage = Messages.PurseCalendarChoiceLoadError;
        }

        private void HandleFailedConnectivity()
        {
            IsFailedConnectionPopUpVisible = true;
        }

        public PurseCalendarSessionChoices PurseCalendarSessionChoices
        {
            get => purseCalendarSessionChoices;
            set
            {
                purseCalendarSessionChoices = value;
                OnPropertyChanged(nameof(PurseCalendarSessionChoices));
                // FormattedDate is derived from these choices, so its change is announced here as
                // well.
                OnPropertyChanged(nameof(FormattedDate));
            }
        }

        private async Task ReturnToCalendar()
        {
            // Assumes MainPage is a RootMasterDetailPage whose Detail is a BaseNavigationPage.
            // Either cast throws InvalidCastException otherwise.
            await ((BaseNavigationPage)((RootMasterDetailPage)Application.Current.MainPage).Detail).PopToFirstPageOfType(typeof(PurseCalendarPage));
        }

        public string FormattedDate
        {
            get
            {
                if (PurseCalendarSessionChoices == null)
                {
                    return "";
                }
                // Gives a two-digit day, the full month name in the current culture and a
                // four-digit year, separated by spaces.
                return PurseCalendarSessionChoices.Date.ToString(@"dd MMMM yyyy");
            }
        }

        public string MenuFooter
        {
            get => menuFooter;
            set
            {
                menuFooter = value;
                OnPropertyChanged(nameof(MenuFooter));
            }
        }
    }
}
