/*
 * Shows a list of trips. Selecting a row loads that trip into the trip action, quick pay and
 * consent overlay views and then opens the trip action view. The back button closes whichever
 * overlay is visible before leaving the page. The view model is given the same four overlay
 * instances.
 */
using BrineNo.Models;
using BrineNo.ViewModels;
using BrineNo.ViewModels.Payments;
using BrineNo.Views.Base;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Payments
{	
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class TripListPage : BaseContentPage
	{
        /// <summary>
        /// Overlays are checked in a fixed order: quick pay, trip action, switch account, consent.
        /// Only the first visible one is hidden per press. Returning false when none is visible
        /// lets default back navigation run.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (QuickPayView.IsVisible)
            {
                // The override must return synchronously, so the hide animation is queued on the
                // main thread and true is returned before it finishes.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await QuickPayView.HideView();
                });
            }
            else if (TripActionView.IsVisible)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {

                    await TripActionView.HideView();
                });
            }
            else if (SwitchAccountView.IsVisible)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await SwitchAccountView.HideView();
                });
            }
            else if (ConsentActionView.IsVisible)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await ConsentActionView.HideView();
                });
            }
            else
            {
                return false;
            }
            return true;
        }

        public TripListPage ()
		{
			InitializeComponent ();
            
            BindingContext = new TripListViewModel(this.QuickPayView, this.SwitchAccountView, this.TripActionView, this.ConsentActionView);
            TripListView.ItemSelected += this.HandleItemSelected;
        }

        /// <summary>
        /// Handles the item selected.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="args">Arguments.</param>
        async void HandleItemSelected(object sender, SelectedItemChangedEventArgs args)
        {
            // Ignore reselection
            if (args.SelectedItem == null)
                return;

			// Convert to DTO
			TripListItem item = (TripListItem)args.SelectedItem;

			this.TripActionView.SetTripDetails(item);
            this.QuickPayView.SetItem(item);
            this.ConsentActionView.SetItem(item);

            // Clearing the selection lets the same row be tapped again. It re-raises ItemSelected
            // with null, which the handler's null check skips.
            TripListView.SelectedItem = null;

			await this.TripActionView.ShowView();
        }

        public override void Cleanup()
        {
            base.Cleanup();

            // Pairs with the constructor's subscription so selections stop reaching this page
            // after cleanup.
            TripListView.ItemSelected -= this.HandleItemSelected;
        }
    }
}
