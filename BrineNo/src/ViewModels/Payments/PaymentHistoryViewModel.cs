/*
 * Holds one site's payment history, filtered by the given account and item ids, and keeps a
 * receipt carousel page whose children follow the Items list entry for entry. LoadMoreItems puts
 * payments newer than the newest shown at the start of the list, and DoLoadOlderPaymentsAsync puts
 * ones older than the oldest shown at the end. Commands, the carousel's LoadMoreFunction and site
 * changes sent through MessagingCenter all call these loads, and IsBusy keeps two loads from
 * running at once. Cleanup ends the subscription that SiteChanged depends on.
 */
using BrineNo.Exceptions;
using BrineNo.Models.Payments;
using BrineNo.Resources;
using BrineNo.RestService.Payments;
using BrineNo.ViewModels.Home;
using BrineNo.Views.Home;
using BrineNo.Views.Payments;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Microsoft.AppCenter.Crashes;
using BrineNo.Resources.Messages;

namespace BrineNo.ViewModels.Payments
{
    public class PaymentHistoryViewModel : ItemListViewModel<PaymentHistoryDetails>
    {
        private int _siteId;
        /// <summary>
        /// Cached by the SiteId setter for building receipt pages and selecting the carousel page;
        /// the loads look the id up again for the request.
        /// </summary>
        private int _siteCustomerID;
        private readonly int _accountId;
        private readonly int _itemId;
        private SwitchSiteView SwitchSitePopUp { get; set; }
        private readonly RootReceiptPage _receiptPage;
        private bool _isFiltered = true;
        /// <summary>
        /// Becomes false once an older-payments request returns an empty page, which stops further
        /// paging until SiteId is set again.
        /// </summary>
        private bool CanLoadOlderPayments { get; set; } = true;
        
        public PaymentHistoryViewModel(int siteId, int accountId, int itemId, string itemName, SwitchSiteView switchSitePopUp)
        {
            PageTitle = Messages.PaymentHistoryPageTitle;
            SwitchSitePopUp = switchSitePopUp;
            _accountId = accountId;
            _itemId = itemId;
            ItemName = itemName;

            // A siteId of 0 falls back to the selected account's site, or to the first joined
            // account's site when no account is selected.
            if(siteId != 0)
                SiteId = siteId;
            else if (GlobalResources.Instance.SelectedAccount == null)
                SiteId = GlobalResources.Instance.CustomerLoginData.JoinedAccountData[0].SiteID;
            else
                SiteId = GlobalResources.Instance.SelectedAccount.SiteID;

            SwitchSitePopUp.SetSelectedSiteId(SiteId);
            // The same carousel instance is used for every receipt tap, so its children must stay
            // in step with Items.
            _receiptPage = new RootReceiptPage(new List<Tuple<int, int, int>>())
            {
                LoadMoreFunction = DoLoadOlderPaymentsAsync
            };
            
            Items = new ObservableCollection<PaymentHistoryDetails>();
            // Refresh and tap-to-refresh fetch only payments newer than the newest one shown; with
            // an empty list they fetch from the start.
            RefreshCommand = new Command(async () => await LoadMoreItems(), () => !IsBusy);
            TapToRefreshViewCommand = new Command(async () => await LoadMoreItems(), () => RetryEnabled);
            LoadOlderPayments = new Command(async () => await DoLoadOlderPaymentsAsync(), () => !IsBusy);
            ItemClickCommand = new Command<object>(async payment => await OpenReceiptCarousel((PaymentHistoryDetails)payment), payment => !IsBusy);
            ShowSiteSelectionView = new Command(async () => await SwitchSitePopUp.ShowView(),() => !IsBusy);
            MessagingCenter.Subscribe<object, int>(this, AppConstants.SITE_SELECTED_CHANGED, async (sender, newSiteId) => await SiteChanged(newSiteId));
        }

        public Command LoadOlderPayments { get; protected set; }
        public Command ItemClickCommand { get; protected set; }

        public Command ShowSiteSelectionView { get; set; }
        public async Task OpenReceiptCarousel(PaymentHistoryDetails selectedPayment)
        {
            try
            {
                IsBusy = true;
                // The carousel is positioned before it is pushed, and IsBusy is cleared in finally
                // even if the push throws, since nothing is caught here.
                _receiptPage.SelectCurrentPage(selectedPayment.TransactionId, SiteId, _siteCustomerID);
                await ((RootMasterDetailPage)Application.Current.MainPage).Detail.Navigation.PushAsync(_receiptPage);
            }
            finally
            {
                IsBusy = false;
            }
        }
        
        public string ItemName { get; set; }
        
        /// <summary>
        /// The item filter is shown only when an item id was given and its name is not blank.
        /// </summary>
        public bool ShowItemFilter => _itemId != 0 && !string.IsNullOrWhiteSpace(ItemName);

        public string SiteName { get; set; }

        public async Task SiteChanged(int newSiteId)
        {
            // Selecting the site already shown does nothing, so the list is not reloaded.
            if (newSiteId != SiteId)
            {
                // A load still running for the old site finishes first, so its payments are cleared
                // below and the new site's load is not skipped as busy.
                while (IsBusy)
                    await Task.Delay(100);
                SiteId = newSiteId;
                _receiptPage.IsBusy = true;
                // Receipt pages and Items are both emptied, so the reload that follows starts from
                // no date and the two lists line up again.
                _receiptPage.Children.Clear();
                _receiptPage.IsBusy = false;
                Items.Clear();
                await LoadMoreItems();
                OnPropertyChanged(nameof(Items));
            }
        }
        
        public int SiteId
        {
            get => _siteId;
            set
            {
                _siteId = value;
                // With no matching site, FirstOrDefault yields a default pair whose Value is null,
                // so SiteName becomes null; the First below throws instead if no joined account
                // has this site.
                SiteName = GlobalResources.Instance.SiteInfo.FirstOrDefault(site => site.Value.SiteID == SiteId).Value?.SiteName;
                _siteCustomerID = GlobalResources.Instance.CustomerLoginData.JoinedAccountData.First(a => a.SiteID == SiteId).SiteCustomerID;
                CanLoadOlderPayments = true;
                OnPropertyChanged(nameof(CanLoadOlderPayments));
                OnPropertyChanged(nameof(SiteId));
                OnPropertyChanged(nameof(SiteName));
            }
        }

        public bool IsFiltered
        {
            get => _isFiltered;
            set
            {
                _isFiltered = value;
                OnPropertyChanged(nameof(IsFiltered));
            }
        }

        public async Task DoLoadOlderPaymentsAsync()
        {
            // Only the call that set IsBusy clears it, so a skipped call leaves a running load busy.
            var loading = false;
            try
            {
                if (GlobalResources.Instance.IsConnected)
                {
                    if (CanLoadOlderPayments && !IsBusy)
                    {
                        IsBusy = loading = true;
                        // The oldest date shown is the paging cursor; an empty list gives null and
                        // the method returns early, and loading being true lets finally still
                        // clear IsBusy.
                        var fromDate = Items.Count == 0 ? null : Items.Min(a => a.PaymentDate);
                        if (fromDate == null)
                            return;
                        var siteCustomerId = GlobalResources.Instance.CustomerLoginData.JoinedAccountData.First(a => a.SiteID == SiteId).SiteCustomerID;
                        var olderPayments = await PaymentHistoryService.GetOlderPaymentsAsync(SiteId, siteCustomerId, fromDate, _accountId, _itemId);
                        // An empty page marks the end of the history, so later calls skip the
                        // request.
                        CanLoadOlderPayments = olderPayments.Count != 0;
                        AddPaymentsToEndOfList(olderPayments);
                        IsRetryVisible = false;
                    }
                }
                else
                    IsFailedConnectionPopUpVisible = true;
                // The empty-list message is refreshed whether or not a request was sent, including
                // when offline.
                ProcessItemQuantity(Messages.PaymentHistoryNoTransactionsToShow);
                IsRetryVisible = false;
            }
            catch (HttpCodeException e)
            {
                // The method passes itself as the retry action so the retry popup repeats the same
                // older-payments request.
                HandleRequestFailure(e,DoLoadOlderPaymentsAsync);
            }
            catch (Exception e)
            {
                // Any other error is reported to App Center and swallowed, leaving the list as it
                // was.
                Crashes.TrackError(e);
            }
            finally
            {
                if (loading)
                    IsBusy = false;
            }
        }
        
        public override void HandleRequestFailure(HttpCodeException e, Func<Task> retryFunction)
        {
            TapToRefreshViewMessage = Messages.PaymentHistoryTapToRefreshMessage;
            RetryMessage = Messages.PaymentHistoryTapToRefreshMessage;
            RetryEnabled = e.ShouldRetry;
            if (RetryEnabled)
            {
                // With no payments shown, failure uses the full tap-to-refresh view; with payments
                // shown it uses the retry popup over the list.
                if (Items.Count == 0)
                    TapToRefreshAvailable = true;
                else
                {
                    IsRetryVisible = true;
                    // Only a retryable failure gets a new popup command that reruns the failed
                    // load.
                    RetryPopupCommand = new Command(async () => await retryFunction.Invoke());
                }
            }
            else
            {
                if (Items.Count == 0)
                    TapToRefreshAvailable = true;
                else
                    IsRetryVisible = true;
            }
        }

        private void AddPaymentsToTheStartOfTheList(IList<PaymentHistoryDetails> paymentsToAdd)
        {
            var updatedList = Items;

            // Inserting backwards at index 0 keeps the fetched order: with list [C] and payments
            // [A, B], B gives [B, C], then A gives [A, B, C].
            for (var i = paymentsToAdd.Count - 1; i >= 0; i--)
            {
                updatedList.Insert(0, paymentsToAdd[i]);
                // A receipt page is inserted at the same index each time so carousel position i
                // matches Items[i].
                _receiptPage.Children.Insert(0,
                    new ReceiptPage(paymentsToAdd[i].TransactionId, _siteCustomerID, paymentsToAdd[i].SiteId));
            }
            
            // updatedList is the same collection as Items, so this assigns the instance it already
            // holds.
            Items = updatedList;
            ProcessItemQuantity(Messages.PaymentHistoryNoTransactionsToShow);
        }

        public override async Task LoadMoreItems()
        {
            // As for older payments, only the call that set IsBusy clears it.
            var loading = false;
            try
            {
                if (GlobalResources.Instance.IsConnected)
                {
                    if (!IsBusy)
                    {
                        IsBusy = loading = true;

                        // The newest date shown is the cursor for newer payments; null when the
                        // list is empty.
                        var fromDate = Items.Count == 0 ? null : Items.Max(a => a.PaymentDate);
                        var siteCustomerId = GlobalResources.Instance.CustomerLoginData.JoinedAccountData.First(a => a.SiteID == SiteId).SiteCustomerID;
                        var newerPayments = await PaymentHistoryService.GetNewerPaymentsAsync(SiteId, siteCustomerId, fromDate, _accountId, _itemId);
                        AddPaymentsToTheStartOfTheList(newerPayments);
                    }
                }
                else
                    IsFailedConnectionPopUpVisible = true;
                ProcessItemQuantity(Messages.PaymentHistoryNoTransactionsToShow);
                IsRetryVisible = false;
            }
            catch (HttpCodeException e)
            {
                HandleRequestFailure(e,LoadMoreItems);
            }
            catch (Exception e)
            {
                Crashes.TrackError(e);
            }
            finally
            {
                if (loading)
                    IsBusy = false;
            }
        }

        private void AddPaymentsToEndOfList(IList<PaymentHistoryDetails> paymentsToAdd)
        {
            var updatedList = Items;
            _receiptPage.IsBusy = true;
            
            foreach (var payment in paymentsToAdd)
            {
                // Appending in order keeps each new receipt page at the same index as its payment.
                updatedList.Add(payment);
                _receiptPage.Children.Add(new ReceiptPage(payment.TransactionId, _siteCustomerID, payment.SiteId));
            }
            
            _receiptPage.IsBusy = false;
            Items = updatedList;
        }

        public override void Cleanup()
        {
            base.Cleanup();
            // Unsubscribing stops site-change messages from calling SiteChanged on this view model
            // after cleanup.
            MessagingCenter.Unsubscribe<object, int>(this, AppConstants.SITE_SELECTED_CHANGED);
        }
    }
}
