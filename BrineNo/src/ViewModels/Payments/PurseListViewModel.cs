/*
 * Loads the purses of the currently selected account into the inherited Items list for a page that
 * also has switch-account, quick-pay and purse-action overlays. LoadMoreItems fetches only when
 * connected; offline it shows the failed-connection popup and leaves Items unchanged. Either way
 * it lets the base class set the empty-state message and hides the retry prompt. HTTP failures go
 * to HandleRequestFailure with LoadMoreItems as the retry action, other exceptions are reported to
 * App Center, and IsBusy is cleared on every path.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Microsoft.AppCenter.Crashes;
using BrineNo.Exceptions;
using BrineNo.Models.Payments;
using BrineNo.Resources;
using BrineNo.Resources.Messages;
using BrineNo.RestService;
using BrineNo.ViewModels.Payments;
using BrineNo.Views.Payments;
using Xamarin.Forms;

namespace BrineNo.ViewModels.Payments
{
    public class PurseListViewModel : ItemListViewModel<PurseListItem>
    {
        public PurseListViewModel(
            SwitchAccountView switchAccountView,
            QuickPayView quickPayView,
            PurseActionView purseActionView)
        {
            PageTitle = Messages.PurseListPageTitle;
            RetryMessage = Messages.PurseListPageRetryMessage;

            SwitchAccountView = switchAccountView;
            QuickPay = quickPayView;
            PurseActionView = purseActionView;

            ItemListType = ItemListType.Purse;
            // Refresh can run only while no load is in progress; tap-to-refresh only while
            // RetryEnabled is true.
            RefreshCommand = new Command(
                  async () => await LoadMoreItems(),
                  () => !IsBusy);

            TapToRefreshViewCommand = new Command(async () => await LoadMoreItems(), () => RetryEnabled);
        }

        public PurseActionView PurseActionView { get; set; }

        protected override void Initialize()
        {
            base.Initialize();
            PurseActionView.Initialize();
        }

        /// <summary>
        /// When the page goes away, an open action overlay is hidden so it is not still showing
        /// when the page returns.
        /// </summary>
        protected override async void OnDisappearing()
        {
            base.OnDisappearing();

            if (PurseActionView.IsVisible)
            {
                await PurseActionView.HideView();
            }
        }

        public override async Task LoadMoreItems()
        {
            IsBusy = true;
            try
            {
                var purseItems = new ObservableCollection<PurseListItem>();

                if (GlobalResources.Instance.IsConnected)
                {
                    var allPurses = await PurseService.GetAllPursesForCurrentSelectedAccountAsync();
                    foreach (PurseListItem purse in allPurses)
                    {
                        purseItems.Add(purse);
                    }
                    // Items is replaced with a new, fully filled collection instead of being added
                    // to one by one.
                    this.Items = purseItems;
                }
                else
                {
                    IsFailedConnectionPopUpVisible = true;
                }

                // Runs in both branches, so when offline the empty-state check uses the Items
                // already loaded.
                ProcessItemQuantity(Messages.PurseListPageNoPursesAvailable);

                IsRetryVisible = false;

                purseItems = null;
            }
            catch (HttpCodeException exception)
            {
                // Passing LoadMoreItems lets the failure handling run the same load again as its
                // retry.
                HandleRequestFailure(exception, LoadMoreItems);
            }
            catch (Exception exception)
            {
                Crashes.TrackError(exception);
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
