/*
 * Lets the user ask for a refund from one purse. Initialize records the purse ID and its
 * refundable balance, the user types an amount as text, and RefundCommand checks that amount and
 * submits a third-party refund request for the selected account through
 * VmsThirdPartyRefundService. Each outcome is shown in an alert, and the overlay closes only after
 * a successful request. When offline it shows the failed-connection popup instead, and IsBusy is
 * cleared on every path.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.AppCenter.Crashes;
using BrineNo.Exceptions;
using BrineNo.Models.Payments;
using BrineNo.Models.User;
using BrineNo.Models.Vms;
using BrineNo.Resources;
using BrineNo.Resources.Messages;
using BrineNo.RestService;
using BrineNo.ViewModels.Base;
using BrineNo.Views.Payments;
using Xamarin.Forms;

namespace BrineNo.ViewModels.Payments
{
    public class QuickRefundViewModel : BaseViewModel
    {
        private readonly QuickRefundView _quickRefundView;
        /// <summary>
        /// Set only by Initialize; if Initialize has not run it stays 0, and 0 is the ItemId that
        /// would be sent.
        /// </summary>
        public int _purseId;
        /// <summary>
        /// Compared directly with the converted amount, so it is treated as being in the same minor
        /// units.
        /// </summary>
        private int _refundBalance;
        private string _refundAmount;

        public QuickRefundViewModel(QuickRefundView quickRefundView)
        {
            _quickRefundView = quickRefundView;
            // Starts empty; empty text parses to 0 and is rejected by the range check.
            RefundAmount = string.Empty;

            CloseViewCommand = new Command(async () => await DoCloseViewAsync());
            RefundCommand = new Command(async () => await DoRefundAsync());
        }

        public ICommand CloseViewCommand { get; protected set; }
        public ICommand RefundCommand { get; protected set; }

        public int RefundBalance
        {
            get => _refundBalance;
            set
            {
                _refundBalance = value;
                OnPropertyChanged(nameof(RefundBalance));
            }
        }

        public string RefundAmount
        {
            get => _refundAmount; 
            set
            {
                _refundAmount = value;
                OnPropertyChanged(nameof(RefundAmount));
            }
        }

        public void Initialize(PurseListItem purse)
        {
            _purseId = purse.ItemID;
            RefundBalance = purse.RefundBalance;
        }

        private async Task DoCloseViewAsync()
        {
            await _quickRefundView.HideView();
        }

        private async Task DoRefundAsync()
        {
            IsBusy = true;
            try
            {
                if (!GlobalResources.Instance.IsConnected)
                {
                    IsFailedConnectionPopUpVisible = true;
                    // The return is inside the try, so the finally block still clears IsBusy.
                    return;
                }

                // The text is read as an amount in whole units ("12.5", "1,000.50") and converted
                // to minor units. A failed parse leaves 0, so empty or non-numeric input fails the
                // range check below.
                decimal.TryParse(RefundAmount, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal refundUnits);
                // The cast truncates toward zero: "12.5" gives 1250, and "0.005" gives 0.5, which
                // becomes 0 and is rejected. A value too large for an int makes the cast throw,
                // which lands in the general catch and shows the failed-refund alert.
                int refundAmount = (int)(refundUnits * 100);

                // With a RefundBalance of 1000, "10" gives 1000 and is accepted, "10.01" gives
                // 1001 and is rejected, and "-3" gives -300 and is rejected.
                if (refundAmount <= 0 || refundAmount > RefundBalance)
                {
                    await Application.Current.MainPage.DisplayAlert(
                        String.Empty,
                        Messages.QuickRefundViewInvalidAmount,
                        Messages.MiscOk);
                }
                else
                {
                    WrappedResponse<System.Collections.Generic.IEnumerable<VmsThirdPartyRefundRequestPresentation>> response = 
                        await VmsThirdPartyRefundService.AddRefundRequestAsync(new VmsThirdPartyRefundRequest
                    {
                         AccountId = GlobalResources.Instance.SelectedAccount.AccountID,
                         ItemId = _purseId,
                         RefundAmount = refundAmount,
                         SiteCustomerId = GlobalResources.Instance.SelectedAccount.SiteCustomerID
                    });

                    // A non-empty ErrorMessage counts as failure and is shown as-is while the
                    // overlay stays open; the returned presentation items are not used.
                    if (!String.IsNullOrEmpty(response.ErrorMessage)) 
                    {
                        await Application.Current.MainPage.DisplayAlert(String.Empty, response.ErrorMessage, Messages.MiscOk);
                    }
                    else
                    {
                        await Application.Current.MainPage.DisplayAlert(String.Empty, Messages.QuickRefundViewSuccess, Messages.MiscOk);
                        await _quickRefundView.HideView();
                    }
                }
            }
            catch (HttpCodeException)
            {
                await Application.Current.MainPage.DisplayAlert(
                    String.Empty,
                    Messages.QuickRefundViewFailedRefund,
                    Messages.MiscOk);
            }
            catch (Exception exception)
            {
                await Application.Current.MainPage.DisplayAlert(
                    String.Empty,
                    Messages.QuickRefundViewFailedRefund,
                    Messages.MiscOk);
                Crashes.TrackError(exception);
            }
            finally
            {
                IsBusy = false;
            }
        }        
    }
}
