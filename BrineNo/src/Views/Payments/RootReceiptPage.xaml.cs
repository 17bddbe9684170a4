/*
 * Shows a swipeable carousel of receipt pages, one per (transaction, site customer, site) triple,
 * and fills in each receipt's data only when it is needed. Each time the visible page changes, it
 * may first await a caller-supplied callback when the last page is reached. It then loads the
 * current page and its two neighbours if they have not been loaded yet.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using BrineNo.ViewModels.Payments;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Payments
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RootReceiptPage : CarouselPage
    {
        /// <summary>
        /// Optional callback that is awaited only when the last page becomes current.
        /// </summary>
        public Func<Task> LoadMoreFunction { get; set; }
        public RootReceiptPage(List<Tuple<int, int, int>> idList)
        {
            InitializeComponent();
            foreach (var listItem in idList)
            {
                this.Children.Add(new ReceiptPage(listItem.Item1, listItem.Item2, listItem.Item3));
            }
        }
        public RootReceiptPage(int transactionID, int siteCustomerID, int siteID) : this(new List<Tuple<int, int, int>>() { Tuple.Create(transactionID, siteCustomerID, siteID) })
        { }

        protected override async void OnCurrentPageChanged()
        {
            base.OnCurrentPageChanged();
            // Keeps this async void handler to one load pass at a time; page changes during a pass
            // return at once and are caught up when it ends.
            if (IsBusy)
                return;
            IsBusy = true;
            var shownPage = this.CurrentPage;
            if (LoadMoreFunction != null && this.Children.IndexOf(this.CurrentPage) == this.Children.Count - 1)
            {
                await LoadMoreFunction();
            }
            // Read again after the awaited callback, since the current page or the children may
            // have changed meanwhile.
            var currentIndex = this.Children.IndexOf(this.CurrentPage);
            // Previous, current, then next page; out-of-range offsets return at once, e.g. -1 on
            // the first page.
            await LoadReceipt(currentIndex - 1);
            await LoadReceipt(currentIndex);
            await LoadReceipt(currentIndex + 1);
            IsBusy = false;
            // A page shown while this pass ran gets a pass of its own.
            if (this.CurrentPage != shownPage)
                OnCurrentPageChanged();
        }
        public async Task LoadReceipt(int pageOffset)
        {
            if (pageOffset > this.Children.Count - 1 || pageOffset < 0)
                return;
            var receiptPage = this.Children[pageOffset] as ReceiptPage;
            var viewModel = receiptPage.BindingContext as ReceiptViewModel;
            // Already-loaded pages are skipped, so InitializeView runs once per page.
            if (viewModel.HasLoadedReceipt)
            {
                return;
            }
            receiptPage.InitializeView();
            await viewModel.LoadReceipt();
        }
        /// <summary>
        /// Parameter order differs from the constructors; if no page matches, the current page is
        /// left unchanged.
        /// </summary>
        public void SelectCurrentPage(int transactionId, int siteId, int siteCustomerID)
        {
            foreach (var item in this.Children)
            {
                var viewModel = item.BindingContext as ReceiptViewModel;
                if (viewModel.TransactionID == transactionId && viewModel.SiteID == siteId && viewModel.SiteCustomerID == siteCustomerID)
                {
                    this.CurrentPage = item;
                    return;
                }
            }
        }
    }
}
