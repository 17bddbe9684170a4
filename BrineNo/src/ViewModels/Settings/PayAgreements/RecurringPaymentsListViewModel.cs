/*
 * Loads the customer's recurring payments from all sites, lists them, and opens a details page for
 * a tapped item. Each successful load replaces the whole collection, so after a failure the count
 * still reflects the last good load. The failure handlers use that count to choose between the
 * full-view tap-to-refresh message, when nothing is listed, and the retry popup, when items are
 * listed. RetryPopupCommand is set once, in the constructor, to reload.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.AppCenter.Crashes;
using BrineNo.Exceptions;
using BrineNo.Models.Settings.PayAgreements;
using BrineNo.Resources;
using BrineNo.Resources.Messages;
using BrineNo.RestService;
using BrineNo.RestService.Settings;
using BrineNo.Utility;
using BrineNo.ViewModels.Base;
using BrineNo.Views.Home;
using BrineNo.Views.Settings.PayAgreements;
using Xamarin.Forms;

namespace BrineNo.ViewModels.Settings.PayAgreements
{
    internal class RecurringPaymentsListViewModel : BaseViewModel
    {
        /// <summary>
        /// Starts empty so the count checks in the failure handlers work before the first load
        /// succeeds.
        /// </summary>
        private ObservableCollection<RecurringPaymentDetails> _recurringPaymentDetails = new ObservableCollection<RecurringPaymentDetails>();

        public RecurringPaymentsListViewModel()
        {
            PageTitle = Messages.RecurringPaymentsTitle;

            LoadRecurringPaymentDetails = new Command(
                async () => await DoLoadRecurringPaymentDetailsAsync(),
                () => !IsBusy
            );

            // Unlike the other commands, this one's can-execute reads RetryEnabled, which the
            // failure handlers and the empty-list case set.
            TapToRefreshViewCommand = new Command(
                async () => await DoLoadRecurringPaymentDetailsAsync(),
                () => RetryEnabled
            );

            OpenPayAgreementDetailsCommand = new Command<object>(
                async recurringPayment => await OpenPayAgreementDetailsAsync(recurringPayment as RecurringPaymentDetails),
                recurringPayment => !IsBusy
            );

            RetryPopupCommand = new Command(
                async () => await DoLoadRecurringPaymentDetailsAsync()
            );
        }

        protected override void OnAppearing()
        {
            // Posted to the main thread so the page can show right away and the list changes on
            // the UI thread; the IsBusy guard stops overlapping loads.
            Device.BeginInvokeOnMainThread(async () => await DoLoadRecurringPaymentDetailsAsync());
        }

        public ObservableCollection<RecurringPaymentDetails> RecurringPaymentDetails
        {
            get => _recurringPaymentDetails;
            set
            {
                _recurringPaymentDetails = value;
                OnPropertyChanged(nameof(RecurringPaymentDetails));
            }
        }


        /// <summary>
        /// isFirstLoad keeps the tap-to-refresh view hidden even for an empty list, but the only
        /// caller passes false. For example, a load returning 0 items shows tap-to-refresh with the
        /// no-items message and enables retry, while a load returning 3 items hides it.
        /// </summary>
        private void ProcessListQuantity(int listQuantity, bool isFirstLoad)
        {
            // Check if there's data for display
            if (listQuantity > 0 || isFirstLoad)
            {
                TapToRefreshAvailable = false;
            }
            else
            {
                RetryEnabled = true;
                TapToRefreshAvailable = true;
                TapToRefreshViewMessage = Messages.RecurringPaymentDetailsPageNoAlertsAvailable;
            }
        }

        public ICommand LoadRecurringPaymentDetails { get; protected set; }

        public ICommand OpenPayAgreementDetailsCommand { get; protected set; }

        /// <summary>
        /// No connectivity check runs before the call here; a lost connection is handled by
        /// NoHttpConnection. The IsBusy guard prevents overlapping loads.
        /// </summary>
        private async Task DoLoadRecurringPaymentDetailsAsync()
        {
            if (!IsBusy)
            {
                await SafeHttpSender.SafeCallHttpFunction(
                    DoLoadRecurringPaymentDetailsCall,
                    HandleRequestHttpFailure,
                    HandleRequestException,
                    NoHttpConnection,
                    () => IsBusy = false
                );
            }
        }

        private async Task DoLoadRecurringPaymentDetailsCall()
        {
            IsRetryVisible = false;
            // IsBusy is set inside the guarded call so the last callback clears it.
            IsBusy = true;
            var result = await PayAgreementService.GetRecurringPaymentDetailsAllSitesAsync();
            // The items go into a new collection that is assigned once, so the bound list gets a
            // single property change. A request that fails before this point leaves the old list
            // in place.
            var recurringPayments = new ObservableCollection<RecurringPaymentDetails>();
            foreach (var recurringPayment in result)
            {
                recurringPayments.Add(recurringPayment);
            }
            RecurringPaymentDetails = recurringPayments;

            ProcessListQuantity(RecurringPaymentDetails.Count, false);
        }

        /// <summary>
        /// Uses the saved-card tap-to-refresh text for both messages and enables retry. The
        /// full-view tap-to-refresh shows only when nothing is listed; otherwise only the
        /// connection popup appears.
        /// </summary>
        private void NoHttpConnection()
        {
            IsFailedConnectionPopUpVisible = true;
            TapToRefreshViewMessage = Messages.SavedCardDetailsTapToRefresh;
            RetryMessage = Messages.SavedCardDetailsTapToRefresh;
            RetryEnabled = true;
            if (RecurringPaymentDetails.Count == 0)
            {
                TapToRefreshAvailable = true;
            }
        }

        /// <summary>
        /// With an empty list, tap-to-refresh shows and retry is enabled even when e.ShouldRetry is
        /// false. With items listed, the popup shows and ShouldRetry sets RetryEnabled.
        /// </summary>
        public void HandleRequestHttpFailure(HttpCodeException e)
        {
            TapToRefreshViewMessage = Messages.RecurringPaymentTapToRefresh;
            RetryMessage = Messages.RecurringPaymentServerError;
            if (RecurringPaymentDetails.Count == 0)
            {
                TapToRefreshAvailable = true;
                RetryEnabled = true;
            }
            else
            {
                RetryEnabled = e.ShouldRetry;
                IsRetryVisible = true;
            }
        }

        private void HandleRequestException(Exception e)
        {
            TapToRefreshViewMessage = Messages.RecurringPaymentTapToRefresh;
            RetryMessage = Messages.RecurringPaymentServerError;
            RetryEnabled = true;
            Crashes.TrackError(e);
            SetRetryScreenByRecurringPaymentDetailCount();
        }

        /// <summary>
        /// Exactly one of the two retry views is shown: tap-to-refresh for an empty list, the popup
        /// otherwise.
        /// </summary>
        private void SetRetryScreenByRecurringPaymentDetailCount()
        {
            if (RecurringPaymentDetails.Count == 0)
            {
                TapToRefreshAvailable = true;
                IsRetryVisible = false;
            }
            else
            {
                IsRetryVisible = true;
                TapToRefreshAvailable = false;
            }
        }

        /// <summary>
        /// Pushes a new details page for the tapped item onto the Detail navigation stack. The cast
        /// throws unless MainPage is a RootMasterDetailPage.
        /// </summary>
        private async Task OpenPayAgreementDetailsAsync(RecurringPaymentDetails recurringPaymentDetails)
        {
            await ((RootMasterDetailPage)Application.Current.MainPage).Detail.Navigation.PushAsync(new RecurringPaymentDetailsPage(recurringPaymentDetails));
        }
    }
}
