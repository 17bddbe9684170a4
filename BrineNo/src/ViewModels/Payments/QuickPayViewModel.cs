/*
 * Lets the user add a purse top-up or a trip payment to the basket from a quick-pay overlay.
 * Initialize turns the item's minor-unit balance into the amounts and the starting mode, the two
 * tap commands switch between full and custom amount, and AddToBasket sends the chosen amount to
 * the transaction service. An error shows an alert and leaves the overlay open; a warning stores
 * the returned basket, hides the overlay and reloads the host list; a clean add stores the basket
 * and moves the overlay on. Initialize must run before AddToBasket: with no item set, neither type
 * check matches and only the failed-basket alert appears.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.AppCenter.Crashes;
using BrineNo.Exceptions;
using BrineNo.Models;
using BrineNo.Models.Payments;
using BrineNo.Resources;
using BrineNo.Resources.Messages;
using BrineNo.RestService;
using BrineNo.ViewModels.Base;
using BrineNo.Views.Home;
using BrineNo.Views.Payments;
using Xamarin.Forms;

namespace BrineNo.ViewModels.Payments
{
    /// <summary>
    /// Amounts are shown in whole currency units but sent to the server as integer minor units
    /// (x100).
    /// </summary>
    public class QuickPayViewModel : BaseViewModel
    {
        /// <summary>
        /// The overlay this model drives; AddToBasket either hides it or moves it to its next view.
        /// </summary>
        private readonly QuickPayView quickPayView;
        private decimal _fullAmount;
        private decimal _customAmount;
        /// <summary>
        /// Null until Initialize; its runtime type, purse or trip, picks both the amount rule and
        /// the service call.
        /// </summary>
        private Models.Payments.ItemDetails _itemDetails;
        private bool _canPayInFull;
        private bool _payInFull;

        /// <summary>
        /// Set by the host page and awaited only on the warning path, so the list shows the new
        /// balance.
        /// </summary>
        public Func<Task> ReloadItemsAsync { get; set; }

        public QuickPayViewModel(
            QuickPayView quickPayView)
        {
            this.quickPayView = quickPayView;

            // Each tap chooses its own mode.
            TapPayInFullCommand = new Command(() =>
            {
                PayInFull = true;
            });
            TapPayCustomCommand = new Command(() =>
            {
                PayInFull = false;
            });
            AddToBasketCommand = new Command(async () => await AddToBasket());
            CloseViewCommand = new Command(async () => await DoCloseView());

            // Only a default; Initialize replaces it with CanPayInFull for purses and trips.
            PayInFull = true;
        }

        public void Initialize(ItemDetails itemDetails)
        {
            _itemDetails = itemDetails;
            // An item that is neither a purse nor a trip leaves the amounts and modes as they
            // were.
            if (_itemDetails is PurseListItem)
            {
                // Balance is in minor units; -1250 becomes -12.50. Only a negative balance is
                // payable: -12.50 gives 12.50, a positive balance gives 0.
                decimal balance = decimal.Parse((_itemDetails as PurseListItem).Balance.ToString()) / 100;
                decimal payableAmount = Math.Max(-balance, 0);
                CustomAmount = payableAmount;
                FullAmount = payableAmount;

                // A zero or positive balance disables pay in full, so the user can only enter a
                // custom amount.
                CanPayInFull = balance < 0;
                // Starts in pay-in-full mode only when there is something owed; otherwise custom
                // amount is selected.
                PayInFull = CanPayInFull;
            }

            if (_itemDetails is TripListItem)
            {
                // Owing is in minor units too: 850 becomes 8.50.
                decimal owing = decimal.Parse((_itemDetails as TripListItem).Owing.ToString()) / 100;
                // Unlike the purse case, owing is not clamped at zero, so both amounts take its
                // value as it is.
                CustomAmount = owing;
                FullAmount = owing;

                // Owing of 0 disables pay in full; 8.50 enables it and selects it.
                CanPayInFull = owing > 0;
                PayInFull = CanPayInFull;
            }
        }

        public ICommand TapPayInFullCommand { get; protected set; }
        public ICommand TapPayCustomCommand { get; protected set; }
        public ICommand AddToBasketCommand { get; protected set; }
        public ICommand CloseViewCommand { get; protected set; }

        public bool CanPayInFull
        {
            get => _canPayInFull;
            set
            {
                _canPayInFull = value;
                OnPropertyChanged(nameof(CanPayInFull));
            }
        }

        public decimal FullAmount
        {
            get => _fullAmount;
            set
            {
                _fullAmount = value;
                OnPropertyChanged(nameof(FullAmount));
            }
        }

        public decimal CustomAmount
        {
            get => _customAmount;
            set
            {
                _customAmount = value;
                OnPropertyChanged(nameof(CustomAmount));
            }
        }

        public bool PayInFull
        {
            get => _payInFull;
            set
            {
                _payInFull = value;
                OnPropertyChanged(nameof(PayInFull));
            }
        }

        /// <summary>
        /// Closes the overlay without touching the basket.
        /// </summary>
        private async Task DoCloseView()
        {
            await quickPayView.HideView();
        }

        private async Task AddToBasket()
        {
            // Set before the connection check; the finally block clears it even on the early
            // return below.
            IsBusy = true;
            try
            {
                if (!GlobalResources.Instance.IsConnected)
                {
                    IsFailedConnectionPopUpVisible = true;
                    return;
                }

                // The chosen mode decides which amount is sent; CustomAmount is the one the user
                // edits.
                decimal paymentAmount = PayInFull ? FullAmount : CustomAmount;

                BasketValidationData result = null;

                if (_itemDetails is PurseListItem)
                {
                    // The cast truncates rather than rounds: a custom 12.345 becomes 1234 minor
                    // units, while 12.50 becomes 1250.
                    result = await TransactionService.AddPurseToBasketAsync(
                        _itemDetails.ItemID,
                        (int)(paymentAmount * 100),
                        false);
                }
                if (_itemDetails is TripListItem)
                {
                    // Same conversion as the purse call, so trips are also sent in minor units.
                    result = await TransactionService.AddTripToBasketAsync(_itemDetails.ItemID, (int)(paymentAmount * 100));
                }

                // A null result happens when the item is neither a purse nor a trip, or the
                // service returns nothing.
                if (result != null)
                {
                    if (result.IsError)
                    {
                        // On an error the active basket is left unchanged and the overlay stays
                        // open for another try.
                        await Application.Current.MainPage.DisplayAlert(
                            "",
                            result.ErrorMessage,
                            Messages.MiscOk);
                    }
                    else
                    {
                        if (result.IsWarning)
                        {
                            await Application.Current.MainPage.DisplayAlert(
                                String.Empty,
                                result.WarningMessage,
                                Messages.MiscOk);

                            // On a warning the basket is still taken and the list reloaded, but
                            // the confirmation step is skipped.
                            GlobalResources.Instance.ActiveBasket = result.MobileBasket;

                            await quickPayView.HideView();

                            // Pages that show no item list (trip details) set no reload.
                            if (ReloadItemsAsync != null)
                                await ReloadItemsAsync();
                        }
                        else
                        {
                            // The basket from the server replaces the active one before the
                            // overlay advances.
                            GlobalResources.Instance.ActiveBasket = result.MobileBasket;
                            // Only a clean add moves on to the confirmation view.
                            await quickPayView.NextView();
                        }
                    }
                }
                else
                {
                    // Reached when no service call ran or the call returned nothing.
                    await Application.Current.MainPage.DisplayAlert(
                        "",
                        Messages.QuickPayViewFailedBasket,
                        Messages.MiscOk);
                }
            }
            catch (HttpCodeException)
            {
                // HTTP failures show the same message as a null result but are not reported to
                // Crashes.
                await Application.Current.MainPage.DisplayAlert(
                    "",
                    Messages.QuickPayViewFailedBasket,
                    Messages.MiscOk);
            }
            catch (Exception exception)
            {
                await Application.Current.MainPage.DisplayAlert(
                    "",
                    Messages.QuickPayViewFailedBasket,
                    Messages.MiscOk);
                // Reported after the alert is dismissed, because DisplayAlert is awaited first.
                Crashes.TrackError(exception);
            }
            finally
            {
                // Runs on every path, including the offline return and both catch blocks, so the
                // busy state always clears.
                IsBusy = false;
            }
        }
    }
}
