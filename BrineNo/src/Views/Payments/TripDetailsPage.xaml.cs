/*
 * Builds a detail page for one trip by giving the same trip item to the quick-pay view, the
 * consent view and a new view model that also holds those two views, then adds the shared basket
 * toolbar item. The hardware back button closes whichever of those views is open before it leaves
 * the page.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using BrineNo.Models;
using BrineNo.Interfaces;
using BrineNo.Views.Base;
using System;
using BrineNo.ViewModels.Payments;
using BrineNo.Resources;

namespace BrineNo.Views.Payments
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TripDetailsPage : BaseContentPage
    {
        public TripDetailsPage (TripListItem tripListItem)
		{
			InitializeComponent ();

            this.QuickPayView.SetItem(tripListItem);
            this.ConsentActionView.SetItem(tripListItem);

			BindingContext = new TripDetailsViewModel(tripListItem)
			{
				Trip = tripListItem,
				TripActions = new TripActionViewModel
				{
					QuickPayView = QuickPayView,
                    ConsentActionView = ConsentActionView,
    				TripListItem = tripListItem,
					ShowPaymentHistory = true
				}
			};

			ToolbarItems.Add(GlobalResources.Instance.BasketToolbarItem);
		}

        /// <summary>
        /// Quick pay is checked first, so when both views are visible one press hides only quick
        /// pay and a second press hides consent.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (QuickPayView.IsVisible)
            {
#pragma warning disable CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
                // Returning true marks the press as handled so the page stays, while the unawaited
                // hide runs later on the main thread.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await QuickPayView.HideView();
                });
#pragma warning restore CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
                return true;
            }
            else if (ConsentActionView.IsVisible)
            {
#pragma warning disable CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await ConsentActionView.HideView();
                });
#pragma warning restore CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
                return true;
            }

            // False lets the default back navigation leave the page.
            return false;
        }
    }
}
