/*
 * Backs the trip list screen: it fetches the full trip list into Items and turns request failures
 * into either a tap-to-refresh view or a retry popup. The constructor stores the quick pay,
 * account switch, trip action and consent views. It also sets up refresh and tap-to-refresh
 * commands, which both reload the list. Consent, place-secured and form-submission messages each
 * trigger a reload, and Cleanup removes those subscriptions. Initialize also initializes the trip
 * action view, and that view is hidden when the page disappears.
 */
using System;
using System.Threading.Tasks;

using Microsoft.AppCenter.Crashes;

using Xamarin.Forms;

using BrineNo.Exceptions;
using BrineNo.Models;
using BrineNo.Resources;
using BrineNo.Resources.Messages;
using BrineNo.RestService;
using BrineNo.Views.Payments;

namespace BrineNo.ViewModels.Payments
{
    public class TripListViewModel : ItemListViewModel<TripListItem>
    {
        public TripListViewModel(QuickPayView quickPayView, SwitchAccountView switchAccountView, TripActionView tripActionView, ConsentActionView consentActionView) : base()
        {
            PageTitle = Messages.TripListPageTitle;
            RetryMessage = Messages.TripListPageRetryMessage;

            QuickPay = quickPayView;
            SwitchAccountView = switchAccountView;
            TripActionView = tripActionView;
            ConsentView = consentActionView;

            ItemListType = ItemListType.Trip;

            // Pull-to-refresh can start only while no load runs; tap-to-refresh only while the
            // last failure allowed a retry.
            RefreshCommand = new Command(async () => await LoadMoreItems(), () => {
                return !IsBusy;
            });

            TapToRefreshViewCommand = new Command(async () => await LoadMoreItems(), () => RetryEnabled);

            MessagingCenter.Subscribe<object, TripListItem>(this, AppConstants.CONSENT_CHANGED, async (sender, tripListItem) =>
            {
                await LoadMoreItems();
            });

            MessagingCenter.Subscribe<object, TripListItem>(this, AppConstants.TRIP_PLACE_SECURED, async (sender, tripListItem) =>
            {
                await LoadMoreItems();
            });

            MessagingCenter.Subscribe<object, TripListItem>(this, AppConstants.FORM_SUBMISSION_CHANGED, async (sender, tripListItem) =>
            {
                await LoadMoreItems();
            });
        }

        public TripActionView TripActionView { get; set; }

        protected override void Initialize()
        {
            base.Initialize();

            TripActionView.Initialize();
        }

        /// <summary>
        /// Hides the trip action view only if it is visible. Because the method is async void, its
        /// caller continues before hiding finishes.
        /// </summary>
        protected override async void OnDisappearing()
        {
            base.OnDisappearing();

            if (TripActionView.IsVisible)
            {
                await TripActionView.HideView();
            }
        }

        /// <summary>
        /// Each call replaces Items with the whole list. Offline, Items keeps its content and the
        /// connection popup shows. ProcessItemQuantity then runs on whatever list is present, using
        /// the no-trips message.
        /// </summary>
        public override async Task LoadMoreItems()
        {
            IsBusy = true;

            try {
                if (GlobalResources.Instance.IsConnected)
                {
                    Items = await TripService.GetTripListItemsAsync();
                }
                else
                {
                    IsFailedConnectionPopUpVisible = true;
                }

                ProcessItemQuantity(Messages.TripListPageNoProductsAvailable);
                IsRetryVisible = false;
            } catch (HttpCodeException e) {
                // HTTP failures pass this method itself as the retry action. Any other exception
                // is only reported to crash tracking, and the view stays as it was.
                HandleRequestFailure(e, LoadMoreItems);
            } catch (Exception e) {
                Crashes.TrackError(e);
            } finally {
                // Busy is cleared on every path, failures included.
                IsBusy = false;
            }
        }

        /// <summary>
        /// Chooses the failure view from two facts: whether the error may be retried, and whether
        /// any trips are already shown. Only a retriable error with trips shown gets a popup
        /// command that reruns the request. For example, a retriable error with 3 trips listed
        /// keeps them on screen and offers the retry.
        /// </summary>
        public override void HandleRequestFailure(HttpCodeException e, Func<System.Threading.Tasks.Task> retryFunction)
        {
            TapToRefreshViewMessage = Messages.ItemListPageTapToRefreshMessage;

            // Every branch below leaves RetryEnabled as set here, so TapToRefreshViewCommand can
            // run again only after a retriable error.
            RetryEnabled = e.ShouldRetry;
            // Items is never null here: the base constructor sets an empty list and the service
            // answers an empty list for no trips.
            int itemCount = Items.Count;

            if (RetryEnabled) {
                if (itemCount == 0)
                {
                    // connection error + no items available => action view
                    TapToRefreshAvailable = true;
                }
                else
                {
                    // connection error + existing items available => pop up followed by attempted retry
                    IsRetryVisible = true;
                    RetryPopupCommand = new Command(async () => await retryFunction.Invoke());
                }
            } else {
                if (itemCount == 0)
                {
                    // an http error occured but could not be retried + no items available => action view
                    TapToRefreshAvailable = true;
                }
                else
                {
                    // an http error occured but could not be retried + existing items available => pop up error
                    IsRetryVisible = true;
                }
            }
        }

        public override void Cleanup()
        {
            base.Cleanup();
            // Removes the three reload subscriptions made in the constructor, so these messages no
            // longer reload the list.
            MessagingCenter.Unsubscribe<object, TripListItem>(this, AppConstants.CONSENT_CHANGED);
            MessagingCenter.Unsubscribe<object, TripListItem>(this, AppConstants.TRIP_PLACE_SECURED);
            MessagingCenter.Unsubscribe<object, TripListItem>(this, AppConstants.FORM_SUBMISSION_CHANGED);
        }
    }
}
