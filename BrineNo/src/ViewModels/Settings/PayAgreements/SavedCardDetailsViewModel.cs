/*
 * Fetches the saved cards of every site through PayAgreementService each time the page appears.
 * When the user confirms, it cancels the pay agreement behind a card. Both calls go through
 * SafeHttpSender.SafeCallHttpFunction with this class's three failure handlers and a final step
 * that clears IsBusy. Each handler picks its view from SavedCardDetails.Count: an empty list
 * brings up the full-screen tap-to-refresh message, while a shown list gets the retry popup above
 * it. ProcessListQuantity keeps that message in step with the list after loads and deletions.
 */
using System;
using System.Collections.ObjectModel;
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
using Xamarin.Forms;

namespace BrineNo.ViewModels.Settings.PayAgreements
{
    /// <summary>
    /// Loads the saved cards of all sites and deletes one after the user confirms, with full-screen
    /// or popup retry depending on whether any cards are already shown.
    /// </summary>
    internal class SavedCardDetailsViewModel : BaseViewModel
    {
        /// <summary>
        /// Starts empty rather than null, so the handlers can read Count before the first load
        /// finishes.
        /// </summary>
        private ObservableCollection<SavedCardDetails> _savedCardDetails = new ObservableCollection<SavedCardDetails>();

        public SavedCardDetailsViewModel()
        {
            PageTitle = Messages.FuturePaySavedCardAgreementSavedCards;

            LoadSavedCardDetails = new Command(
                async () => await DoLoadSavedCardDetailsAsync(),
                () => !IsBusy
            );

            // Tapping the full-screen message reloads only while RetryEnabled is set.
            TapToRefreshViewCommand = new Command(
                async () => await DoLoadSavedCardDetailsAsync(),
                () => RetryEnabled
            );

            // A parameter of any other type becomes null, which the delete ignores.
            DeleteSavedCardDetails = new Command<object>(
                async card => await DoDeleteSavedCardDetailsAsync(card as SavedCardDetails)
            );

            RetryPopupCommand = new Command(
                async () => await DoLoadSavedCardDetailsAsync()
            );
        }

        /// <summary>
        /// Reloads on every appearance, so cards deleted elsewhere drop out when the user returns.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            await DoLoadSavedCardDetailsAsync();
        }

        public ObservableCollection<SavedCardDetails> SavedCardDetails
        {
            get => _savedCardDetails;
            set
            {
                _savedCardDetails = value;
                OnPropertyChanged(nameof(SavedCardDetails));
            }
        }

        public ICommand LoadSavedCardDetails { get; protected set; }

        public ICommand DeleteSavedCardDetails { get; protected set; }

        /// <summary>
        /// An empty list shows the full-screen message, which can be tapped to load again.
        /// </summary>
        private void ProcessListQuantity(int listQuantity)
        {
            if (listQuantity > 0)
            {
                // RetryEnabled is left as it was; only the full-screen message is hidden.
                TapToRefreshAvailable = false;
            }
            else
            {
                // An empty result keeps retry on, so tapping the "no cards" message fetches again.
                RetryEnabled = true;
                TapToRefreshAvailable = true;
                TapToRefreshViewMessage = Messages.SavedCardDetailsNoCardsAvailable;
            }
        }

        private async Task DoLoadSavedCardDetailsAsync()
        {
            // Skipped while a delete is running, so appearing mid-delete does not start a load.
            if (!IsBusy)
            {
                await SafeHttpSender.SafeCallHttpFunction(
                    DoLoadSavedCardDetailsCall,
                    HandleRequestHttpFailure,
                    HandleRequestException,
                    NoHttpConnection,
                    () => IsBusy = false
                );
            }
        }

        private async Task DoLoadSavedCardDetailsCall()
        {
            IsRetryVisible = false;
            // IsBusy is set here and cleared by the final callback passed in
            // DoLoadSavedCardDetailsAsync.
            IsBusy = true;
            var result = await PayAgreementService.GetSavedCardDetailsAllSitesAsync();
            // A new collection replaces the old, raising one SavedCardDetails change instead of
            // one per card.
            SavedCardDetails = new ObservableCollection<SavedCardDetails>(result);

            ProcessListQuantity(SavedCardDetails.Count);
        }

        private async Task DoDeleteSavedCardDetailsAsync(SavedCardDetails card)
        {
            if (card == null || IsBusy)
                return;

            if (!GlobalResources.Instance.IsConnected)
            {
                IsFailedConnectionPopUpVisible = true;
                return;
            }

            // Nothing is sent unless the user picks Yes.
            var answer = await Application.Current.MainPage.DisplayAlert(Messages.SavedCardDetailsDeleteConfirmation, Messages.SavedCardDetailsDeleteText, Messages.MiscYes, Messages.MiscNo);
            if (!answer)
                return;

            await SafeHttpSender.SafeCallHttpFunction(
                async () =>
                {
                    IsRetryVisible = false;
                    IsBusy = true;
                    var result = await PayAgreementService.CancelPayAgreement(card.SiteCustomerID, card.PayAgreementID, card.SiteID);
                    if (result)
                    {
                        // The card leaves the list only after the server reports success; removing
                        // the last one switches to the "no cards" message.
                        SavedCardDetails.Remove(card);
                        ProcessListQuantity(SavedCardDetails.Count);
                    }
                    else
                    {
                        await Application.Current.MainPage.DisplayAlert(Messages.PayAgreementsTitle, Messages.SavedCardDetailsFailedToDelete, Messages.AlertOK);
                    }
                },
                HandleRequestHttpFailure,
                HandleRequestException,
                NoHttpConnection,
                () => IsBusy = false
            );
        }

        /// <summary>
        /// Keeps the cards already shown and only switches to the full-screen message when nothing
        /// has loaded yet.
        /// </summary>
        private void NoHttpConnection()
        {
            // Retry is always enabled here, and the full-screen message appears only if nothing is
            // listed yet.
            IsFailedConnectionPopUpVisible = true;
            TapToRefreshViewMessage = Messages.SavedCardDetailsTapToRefresh;
            RetryMessage = Messages.SavedCardDetailsTapToRefresh;
            RetryEnabled = true;
            if (SavedCardDetails.Count == 0)
            {
                TapToRefreshAvailable = true;
            }
        }

        private void HandleRequestHttpFailure(HttpCodeException e)
        {
            TapToRefreshViewMessage = Messages.SavedCardDetailsTapToRefresh;
            RetryMessage = Messages.SavedCardDetailsTapToRefresh;
            if (SavedCardDetails.Count == 0)
            {
                TapToRefreshAvailable = true;
                RetryEnabled = true;
            }
            else
            {
                // With cards shown, the popup offers retry only when the exception's ShouldRetry
                // says so; an empty list always allows a retry.
                RetryEnabled = e.ShouldRetry;
                IsRetryVisible = true;
            }
        }

        private void HandleRequestException(Exception e)
        {
            // Non-HTTP failures are reported to Crashes and are always retryable.
            Crashes.TrackError(e);
            TapToRefreshViewMessage = Messages.SavedCardDetailsTapToRefresh;
            RetryMessage = Messages.GenericError;
            RetryEnabled = true;
            if (SavedCardDetails.Count == 0)
            {
                TapToRefreshAvailable = true;
                // Hides the popup while the full-screen message is showing, so only one of the two
                // appears.
                IsRetryVisible = false;
            }
            else
            {
                IsRetryVisible = true;
                TapToRefreshAvailable = false;
            }
        }
    }
}
