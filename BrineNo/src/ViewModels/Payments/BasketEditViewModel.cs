/*
 * Works on a copy of one basket line set through TransactionItemDetails. The quantity buttons move
 * that copy within 1 to 10 and refresh the total and the buttons' enabled state. Update or delete
 * sends the copy through TransactionService. SendBasketChange then puts the returned basket into
 * GlobalResources.Instance.ActiveBasket and hides the overlay through the IActionView from the
 * constructor. HTTP and other failures leave the overlay open with a retry message instead.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.AppCenter.Crashes;
using BrineNo.Exceptions;
using BrineNo.Interfaces;
using BrineNo.Models.Payments;
using BrineNo.Resources;
using BrineNo.Resources.Messages;
using BrineNo.RestService;
using BrineNo.ViewModels.Base;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace BrineNo.ViewModels.Payments
{
    /// <summary>
    /// Edit overlay of the basket: changes the quantity or the amount of one basket line, or
    /// removes it. A copy of the line is edited, so closing the overlay leaves the basket as it was.
    /// </summary>
    public class BasketEditViewModel : BaseViewModel
    {
        /// <summary>
        /// Bounds shared by the Quantity setter's clamp and the two buttons' can-execute checks.
        /// </summary>
        private const int MinimumQuantity = 1;
        private const int MaximumQuantity = 10;

        private readonly IActionView _actionView;
        private TransactionItem _transactionItemDetails;

        public BasketEditViewModel(IActionView actionView)
        {
            _actionView = actionView;

            UpdateBasketCommand = new Command(async () => await DoUpdateBasket());
            DeleteBasketCommand = new Command(async () => await DoDeleteBasket());
            CloseViewCommand = new Command(async () => await _actionView.HideView());
            // The buttons disable at the bounds, but only after OnQuantityChanged re-evaluates
            // them.
            IncreaseQuantityCommand = new Command(() => Quantity++, () => Quantity < MaximumQuantity);
            DecreaseQuantityCommand = new Command(() => Quantity--, () => Quantity > MinimumQuantity);
        }

        public ICommand UpdateBasketCommand { get; protected set; }
        public ICommand DeleteBasketCommand { get; protected set; }
        public ICommand CloseViewCommand { get; protected set; }
        public ICommand IncreaseQuantityCommand { get; protected set; }
        public ICommand DecreaseQuantityCommand { get; protected set; }

        /// <summary>
        /// The line being edited; setting it stores a copy of the given line.
        /// </summary>
        public TransactionItem TransactionItemDetails
        {
            get => _transactionItemDetails;
            set
            {
                // The JSON round trip yields a separate object, so edits never reach the line that
                // was passed in.
                _transactionItemDetails = value == null ? null : JsonConvert.DeserializeObject<TransactionItem>(JsonConvert.SerializeObject(value));
                // A newly shown line starts without the previous line's retry banner.
                IsRetryVisible = false;
                OnPropertyChanged(nameof(TransactionItemDetails));
                OnPropertyChanged(nameof(ModifierName));
                OnQuantityChanged();
            }
        }

        public string ModifierName => TransactionItemDetails?.ModifierName;

        public int Quantity
        {
            // Gives 0 when no line is set, which also makes TotalPrice 0.
            get => TransactionItemDetails?.Quantity ?? 0;
            set
            {
                if (TransactionItemDetails == null)
                    return;
                // Clamps rather than rejects: 12 becomes 10 and 0 becomes 1.
                TransactionItemDetails.Quantity = Math.Max(MinimumQuantity, Math.Min(MaximumQuantity, value));
                OnQuantityChanged();
            }
        }

        /// <summary>
        /// The line total for the chosen quantity, in pence.
        /// </summary>
        public int TotalPrice => (TransactionItemDetails?.UnitPrice ?? 0) * Quantity;

        /// <summary>
        /// Must follow any change to the line or its quantity; the casts hold because the
        /// constructor creates these as Command.
        /// </summary>
        private void OnQuantityChanged()
        {
            OnPropertyChanged(nameof(Quantity));
            OnPropertyChanged(nameof(TotalPrice));
            ((Command)IncreaseQuantityCommand).ChangeCanExecute();
            ((Command)DecreaseQuantityCommand).ChangeCanExecute();
        }

        private async Task DoUpdateBasket()
        {
            // Only lines sold by quantity get a recomputed amount, e.g. unit price 250 times
            // quantity 3 gives 750; other lines send PaymentAmount as it stands.
            if (TransactionItemDetails.PurchasableByQuantity)
            {
                TransactionItemDetails.PaymentAmount = TotalPrice;
            }
            // Passed as a function so SendBasketChange can check busy and connection state before
            // any request starts.
            await SendBasketChange(() => TransactionService.UpdateItemFromBasketAsync(TransactionItemDetails));
        }

        private async Task DoDeleteBasket()
        {
            await SendBasketChange(() => TransactionService.RemoveItemFromBasketAsync(TransactionItemDetails));
        }

        /// <summary>
        /// An error keeps the overlay open with the server's message; a warning is shown, and the
        /// basket the server returned is taken as with a clean change.
        /// </summary>
        private async Task SendBasketChange(Func<Task<BasketValidationData>> basketChange)
        {
            // Blocks a second update or delete while one is outstanding.
            if (IsBusy)
                return;

            if (!GlobalResources.Instance.IsConnected)
            {
                IsFailedConnectionPopUpVisible = true;
                return;
            }

            try
            {
                IsBusy = true;
                IsRetryVisible = false;

                var result = await basketChange();
                // On error the active basket is not replaced and the overlay stays open for
                // another try.
                if (result.IsError)
                {
                    await Application.Current.MainPage.DisplayAlert(string.Empty, result.ErrorMessage, Messages.MiscOk);
                    return;
                }
                if (result.IsWarning)
                {
                    await Application.Current.MainPage.DisplayAlert(string.Empty, result.WarningMessage, Messages.MiscOk);
                }

                // The server's basket replaces the whole active basket, after a warning as well as
                // after a clean change.
                GlobalResources.Instance.ActiveBasket = result.MobileBasket;
                await _actionView.HideView();
            }
            catch (HttpCodeException)
            {
                IsRetryVisible = true;
                // The error message is shown with its retry turned off.
                RetryEnabled = false;
                RetryMessage = Messages.BasketPageError;
            }
            catch (Exception e)
            {
                Crashes.TrackError(e);
                IsRetryVisible = true;
                RetryEnabled = false;
                RetryMessage = Messages.BasketPageError;
            }
            finally
            {
                // Also runs after the early return on a server error.
                IsBusy = false;
            }
        }
    }
}
