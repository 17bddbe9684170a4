/*
 * Backs the details page for one recurring payment: it shows how often the payment runs and lets
 * the user cancel it. Deleting asks for confirmation and calls
 * PayAgreementService.CancelPayAgreement. It shows an alert if that call returns false, then pops
 * the page. HTTP failures and exceptions show the retry popup, and a retriable failure can rerun
 * the whole delete.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.AppCenter.Crashes;
using BrineNo.Exceptions;
using BrineNo.Models.Settings.PayAgreements;
using BrineNo.Resources;
using BrineNo.Resources.Messages;
using BrineNo.RestService.Settings;
using BrineNo.Utility;
using BrineNo.ViewModels.Base;
using BrineNo.Views.Home;
using Xamarin.Forms;

namespace BrineNo.ViewModels.Settings.PayAgreements
{
    public class RecurringPaymentDetailsViewModel : BaseViewModel
    {
        /// <summary>
        /// FrequencyText and the delete call both read this, so it has to be assigned before either
        /// is used.
        /// </summary>
        public RecurringPaymentDetails RecurringPaymentDetails { get; set; }

        /// <summary>
        /// How often the payment is taken, e.g. "Every 2 Weeks", from the interval and its unit.
        /// </summary>
        public string FrequencyText => string.Format(Messages.RecurringPaymentDetailsEvery,
            RecurringPaymentDetails?.IntervalMultiplier,
            RecurringPaymentDetails.TimeUnits.FirstOrDefault(u => u.Key == RecurringPaymentDetails?.IntervalUnitID).Value);

        public RecurringPaymentDetailsViewModel()
        {
            RetryMessage = Messages.RecurringPaymentDetailsRetryMessage;

            DeleteRecurringPaymentDetails = new Command(
                    async () => await DoDeleteRecurringPaymentDetailsAsync()
                );
        }

        public ICommand DeleteRecurringPaymentDetails { get; protected set; }

        /// <summary>
        /// When offline, only the connection popup shows. IsBusy is checked here but set inside
        /// DoDeleteRecurringPaymentCalls, so the last callback clears it, including when the user
        /// cancels the dialog.
        /// </summary>
        private async Task DoDeleteRecurringPaymentDetailsAsync()
        {
            if (!GlobalResources.Instance.IsConnected)
                IsFailedConnectionPopUpVisible = true;
            else if (!IsBusy)
            {

                await SafeHttpSender.SafeCallHttpFunction(
                    DoDeleteRecurringPaymentCalls,
                    HandleRequestHttpFailure,
                    HandleRequestException,
                    () => IsFailedConnectionPopUpVisible = true,
                    () => IsBusy = false
                );
            }

        }

        private async Task DoDeleteRecurringPaymentCalls()
        {
            IsBusy = true;
            // IsBusy is set before the dialog, so delete taps made while the dialog is open are
            // ignored.
            var answer = await Application.Current.MainPage.DisplayAlert(Messages.RecurringPaymentDetailsDeleteConfirmation, Messages.RecurringPaymentDetailsDeleteText, Messages.RecurringpaymentDetailsDeleteYes, Messages.RecurringPaymentDetailsDeleteNo);
            if (answer)
            {
                var result = await PayAgreementService.CancelPayAgreement(RecurringPaymentDetails.SiteCustomerID, RecurringPaymentDetails.PayAgreementID, RecurringPaymentDetails.SiteID);
                if (!result)
                {
                    await Application.Current.MainPage.DisplayAlert(Messages.PayAgreementsTitle, Messages.RecurringPaymentDetailsPageFailedToDeleteRecurringPayment, Messages.AlertOK);
                }
                // The page is popped whether or not the cancellation succeeded, after the failure
                // alert if there was one.
                await ((RootMasterDetailPage)Application.Current.MainPage).Detail.Navigation.PopAsync();

                IsRetryVisible = false;
            }
        }

        private void HandleRequestHttpFailure(HttpCodeException e)
        {
            RetryMessage = Messages.RecurringPaymentDetailsRetryMessage;
            IsRetryVisible = true;

            RetryEnabled = e.ShouldRetry;
            if (e.ShouldRetry)
            {
                // The retry reruns the delete from the start, so the confirmation dialog shows
                // again.
                RetryPopupCommand = new Command(
                    async () => await DoDeleteRecurringPaymentDetailsAsync()
                );
            }
        }

        /// <summary>
        /// Reports the exception to App Center and shows the popup with the generic error and retry
        /// disabled.
        /// </summary>
        private void HandleRequestException(Exception e)
        {
            IsRetryVisible = true;
            RetryEnabled = false;
            Crashes.TrackError(e);

            RetryMessage = Messages.GenericError;
        }
    }
}
