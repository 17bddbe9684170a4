/*
 * Drives a checkout page that shows the active basket's groups split by site and lets each group
 * be expanded, checked out or shown as a receipt. The constructor keeps a private snapshot of the
 * basket groups and builds the bound per-site view from it. Each later OnAppearing refreshes the
 * global basket and treats snapshot groups missing from it as actioned, fetching their transaction
 * status and rebuilding the view. The view merges groups that share a TransactionGroupID, while
 * the snapshot keeps them separate so receipts can still list every transaction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.AppCenter.Crashes;
using BrineNo.Exceptions;
using BrineNo.Models.Payments;
using BrineNo.RestService;
using BrineNo.Resources;
using BrineNo.Resources.Messages;
using BrineNo.Utility;
using BrineNo.ViewModels.Base;
using BrineNo.Views.Base;
using BrineNo.Views.Home;
using BrineNo.Views.Payments;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace BrineNo.ViewModels.Payments
{
    public class MultipleCheckoutViewModel : BaseViewModel
    {
        private bool _firstload = true;
        /// <summary>
        /// Held from construction but not read by any method here.
        /// </summary>
        private readonly BindableStackLayout basketList;

        /// <summary>
        /// Snapshot of the basket groups as they were when the page was built, one entry per
        /// transaction. OnAppearing compares it with the refreshed basket and DoViewReceipt reads
        /// it, so it must keep the unmerged entries.
        /// </summary>
        private readonly List<SubBasketGroup> unsortedGroup;

        private ObservableCollection<SiteSubBasketGroup> _siteBasketGroups;

        public MultipleCheckoutViewModel(BindableStackLayout basketList)
        {
            this.basketList = basketList;
            PageTitle = Messages.MultipleCheckoutPageTitle;
            // Holds Clone results rather than the basket's own group objects, so refreshing
            // ActiveBasket later does not swap out what this list holds.
            unsortedGroup = GlobalResources.Instance.ActiveBasket.BasketItemGroups.Select(g => (SubBasketGroup)g.Clone()).ToList();
            SiteBasketGroups = new ObservableCollection<SiteSubBasketGroup>(SplitSubBasketGroupBySite(unsortedGroup));
            GroupExpandCommand = new Command(basketGroup => { DoExpandBasketGroup((SubBasketGroup)basketGroup); });
            CheckoutCommand = new Command(async basketGroup => { await DoCheckout((SubBasketGroup)basketGroup); });
            ViewReceiptCommand = new Command(async basketGroup => { await DoViewReceipt((SubBasketGroup)basketGroup); });
        }

        public ICommand GroupExpandCommand { get; private set; }

        public ICommand CheckoutCommand { get; private set; }

        public ICommand ViewReceiptCommand { get; private set; }

        private void DoExpandBasketGroup(SubBasketGroup basketGroup)
        {
            foreach (var siteSubBasketGroup in SiteBasketGroups)
            {
                // A group can appear under only one site, so at most one of the site lists yields
                // a match to toggle.
                var selectedBasket = siteSubBasketGroup.BasketGroups.Where(b => b.Equals(basketGroup)).FirstOrDefault();
                if (selectedBasket != null)
                    selectedBasket.IsExpanded = !selectedBasket.IsExpanded;
            }
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            IsRetryVisible = false;
            // The first appearance follows the constructor, which has just read ActiveBasket, so
            // only later appearances need the refresh.
            if (_firstload)
            {
                _firstload = false;
            }
            else
            {
                IsBusy = true;
                await GlobalResources.Instance.RefreshFullBasketAsync();
            }

            List<SubBasketGroup> newBasketGroups;
            if (GlobalResources.Instance.ActiveBasket != null)
            {
                // A snapshot group whose TransactionID is absent from the refreshed basket is
                // taken as having left the basket, such as after checkout. Every such group is
                // queried again on each appearance, not only ones that left since the last one.
                newBasketGroups = unsortedGroup.Where(b => !GlobalResources.Instance.ActiveBasket.BasketItemGroups.Select(g => g.TransactionID).Contains(b.TransactionID)).ToList();
            }
            else
            {
                newBasketGroups = unsortedGroup.ToList();
            }
            foreach (var group in newBasketGroups)
            {
                group.Actioned = true;
                // The failure callbacks show the retry popup, and a lost connection shows its own
                // popup, so the loop carries on to the next group after a failed call.
                group.StatusID = await SafeHttpSender.SafeCallHttpFunction(
                    async () =>
                    {
                        return await TransactionService.GetTransactionStatusAsync(group.TransactionID, group.SiteCustomerID,
                            group.SiteID);
                    },
                    (e) => { HandleHttpFailure(e); },
                    (e) => { HandleCallException(e); },
                    () => { IsFailedConnectionPopUpVisible = true;},
                    () => { });
                var idx = unsortedGroup.IndexOf(group);
                unsortedGroup.RemoveAt(idx);
                unsortedGroup.Insert(idx, group);
                // The regrouped list is a new sequence of new objects each time, so the bound
                // collection and the order total are replaced and re-raised.
                SiteBasketGroups = new ObservableCollection<SiteSubBasketGroup>(SplitSubBasketGroupBySite(unsortedGroup));
                OnPropertyChanged(nameof(OrderTotal));
            }

            IsBusy = false;
        }

        public void HandleHttpFailure(HttpCodeException e)
        {
            RetryEnabled = e.ShouldRetry;
            IsRetryVisible = true;
            // Retry re-runs the whole appearance, including the basket refresh and every status
            // query.
            RetryPopupCommand = new Command(OnAppearing);
            RetryMessage = Messages.MultipleCheckoutPageError;
        }

        public void HandleCallException(Exception e)
        {
            Crashes.TrackError(e);
            IsRetryVisible = true;
            RetryEnabled = false;
            RetryMessage = Messages.MultipleCheckoutPageError;
        }

        private async Task DoCheckout(SubBasketGroup basketGroup)
        {
            await ((RootMasterDetailPage)Application.Current.MainPage).Detail.Navigation.PushAsync(new CheckoutAddressPage(basketGroup, false));
        }

        private async Task DoViewReceipt(SubBasketGroup basketGroup)
        {
            // The displayed group is a merge of every snapshot entry with the same
            // TransactionGroupID, so the receipt gets each one's transaction, customer and site
            // IDs. For example, two entries in group 7 give two tuples.
            var transactions = unsortedGroup.Where(g => g.TransactionGroupID == basketGroup.TransactionGroupID).Select(g => new Tuple<int, int, int>(g.TransactionID, g.SiteCustomerID, g.SiteID)).ToList();
            await ((RootMasterDetailPage)Application.Current.MainPage).Detail.Navigation.PushAsync(new RootReceiptPage(transactions));
        }

        public ObservableCollection<SiteSubBasketGroup> SiteBasketGroups
        {
            get => _siteBasketGroups;
            set
            {
                _siteBasketGroups = value;
                OnPropertyChanged(nameof(SiteBasketGroups));
            }
        }

        /// <summary>
        /// Sums BasketTotal across every merged group of every site; a site with groups totalling
        /// 500 and 250 adds 750.
        /// </summary>
        public int OrderTotal => SiteBasketGroups.Select(sbg => sbg.BasketGroups).SelectMany(bg => bg).Sum(b => b.BasketTotal);

        private IEnumerable<SiteSubBasketGroup> SplitSubBasketGroupBySite(List<SubBasketGroup> subBasketGroups)
        {
            var siteBasketGroupList = new List<SiteSubBasketGroup>();
            // Sites are keyed by SiteID, and each key must be present in SiteInfo to look up the
            // display name.
            foreach (var kvp in subBasketGroups.GroupBy(sbg => sbg.SiteID).ToDictionary(siteGroup => siteGroup.Key, siteGroup => siteGroup.ToList()))
            {
                siteBasketGroupList.Add(
                    new SiteSubBasketGroup
                    {
                        SiteName = GlobalResources.Instance.SiteInfo[kvp.Key].SiteName,
                        BasketGroups = GroupSubBasketByTransactionGroupID(kvp.Value)
                    });
            }

            // Sites are shown in alphabetical order of name, whatever order the snapshot holds
            // them in.
            return siteBasketGroupList.OrderBy(ssbg => ssbg.SiteName);
        }

        /// <summary>
        /// Merges entries that share a TransactionGroupID into one group. The first entry of each
        /// ID is cloned and later entries only add their items to it, so the other fields come from
        /// that first entry.
        /// </summary>
        private List<SubBasketGroup> GroupSubBasketByTransactionGroupID(List<SubBasketGroup> subBasketGroup)
        {
            Dictionary<int, SubBasketGroup> basketGroupDict = new Dictionary<int, SubBasketGroup>();
            foreach (var basket in subBasketGroup)
            {
                if (!basketGroupDict.ContainsKey(basket.TransactionGroupID))
                {
                    // The clone keeps the merge from adding items to the snapshot entry itself.
                    basketGroupDict.Add(basket.TransactionGroupID, (SubBasketGroup)basket.Clone());
                }
                else
                {
                    foreach (TransactionItem transactionItem in basket.ItemDetails)
                    {
                        basketGroupDict[basket.TransactionGroupID].ItemDetails.Add(transactionItem);
                    }
                }
            }

            var basketGroups = basketGroupDict.Values.ToList();
            foreach (var subbasket in basketGroups)
            {
                // Items are sorted by lower-cased name, so the items b and A from one entry and C
                // from another show as A, b, C.
                subbasket.ItemDetails =
                    subbasket.ItemDetails.OrderBy(item => item.Name.ToLower()).ToList();
            }

            return basketGroups;
        }
    }
}
