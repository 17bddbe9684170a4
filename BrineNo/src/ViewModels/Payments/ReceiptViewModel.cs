/*
 * Fetches one transaction's receipt by its transaction, site customer and site IDs and exposes it
 * for binding, with busy and tap-to-refresh state. LoadReceipt runs DoLoadReceipt through
 * SafeHttpSender, with handlers that show the receipt error screen. HasLoadedReceipt becomes true
 * only after a fetch returns. Until then, the internet coming back or a tap on the refresh view
 * starts the load again.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AppCenter.Crashes;
using BrineNo.Exceptions;
using BrineNo.Models.Payments.Receipt;
using BrineNo.Resources.Messages;
using BrineNo.RestService;
using BrineNo.ViewModels.Base;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace BrineNo.ViewModels.Payments
{
    public class ReceiptViewModel : BaseViewModel
    {
        // receipt
        private bool _hasLoadedReceipt;
        private Receipt _receipt;
        
        public int TransactionID { get; protected set; }        
        public int SiteCustomerID { get; protected set; }        
        public int SiteID { get; protected set; }  

        public bool HasLoadedReceipt
        {
            get => _hasLoadedReceipt;
            set
            {
                _hasLoadedReceipt = value;
                OnPropertyChanged(nameof(HasLoadedReceipt));
            }
        }
        
        public ReceiptViewModel(int transactionID, int siteCustomerID, int siteID)
        {
            // Busy is raised at construction, so the page shows as loading before the first load
            // starts; only the last callback LoadReceipt hands to SafeCallHttpFunction lowers it.
            PageTitle = Messages.ReceiptPageTitle;

            // set busy indicator
            IsBusy = true;

            // initialize properties
            TransactionID = transactionID;
            SiteCustomerID = siteCustomerID;
            SiteID = siteID;

            TapToRefreshViewCommand = new Command(async () => await LoadReceipt());
        }

        protected override async void HandleConnectivityChanged(object sender, ConnectivityChangedEventArgs args)
        {
            // The receipt is reloaded only when access changes to full internet and no receipt has
            // arrived yet, so a loaded receipt is not fetched twice.
            base.HandleConnectivityChanged(sender, args);

            // check network access
            if (args.NetworkAccess == NetworkAccess.Internet && !HasLoadedReceipt)
            {
                // load again
                await LoadReceipt();
            }
        }

        public async Task LoadReceipt()
        {
            // set busy indicator
            IsBusy = true;

            // hide tap to refresh
            TapToRefreshAvailable = false;

            // safely call http request to server
            await Utility.SafeHttpSender.SafeCallHttpFunction(DoLoadReceipt,
                HandleRequestFailure, HandleRequestException, () => ShowReceiptError(true),
                () => IsBusy = false);
        }

        /// <summary>
        /// retryEnabled defaults to true; only the HttpCodeException path can turn retry off,
        /// through its ShouldRetry flag.
        /// </summary>
        private void ShowReceiptError(bool retryEnabled = true)
        {
            // set receipt error message            
            TapToRefreshAvailable = true;
            TapToRefreshViewMessage = Messages.ReceiptPageError;
            RetryEnabled = retryEnabled;
        }

        public void HandleRequestFailure(HttpCodeException e)
        {
            ShowReceiptError(e.ShouldRetry);
        }

        private void HandleRequestException(System.Exception e)
        {
            // track error
            Crashes.TrackError(e);

            // show the receipt error
            ShowReceiptError();
        }

        /// <summary>
        /// HasLoadedReceipt is set only if GetTransactionReceipt returns without throwing, so after
        /// a failed fetch a later reconnect still triggers a reload.
        /// </summary>
        private async Task DoLoadReceipt()
        {
            // get transaction receipt
            Receipt = await TransactionService.GetTransactionReceipt(TransactionID, SiteCustomerID, SiteID);

            // has loaded receipt
            HasLoadedReceipt = true;
        }

        public Receipt Receipt
        {
            get => _receipt;
            set
            {
                _receipt = value;
                OnPropertyChanged(nameof(Receipt));
            }
        }
    }
}
