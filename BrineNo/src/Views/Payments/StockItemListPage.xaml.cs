/*
 * Builds the page's view model around two overlay views from the markup, and makes the back button
 * hide whichever overlay is open before it allows normal navigation.
 */
using System;
using BrineNo.ViewModels.Payments;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Payments
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StockItemListPage
    {
        public StockItemListPage()
        {
            InitializeComponent();
            // This must follow InitializeComponent, which creates the overlay views handed to the
            // view model.
            BindingContext = new StockItemListViewModel()
            {
                SwitchAccountView = SwitchAccountView,
                StockItemActionView = StockItemActionView
            };
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true consumes the back press. Hiding is queued because this override must
            // return synchronously. If both overlays are showing, only this one closes on this
            // press.
            if (SwitchAccountView.IsVisible)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await SwitchAccountView.HideView();
                });
                return true;
            }

            if (StockItemActionView.IsVisible)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await StockItemActionView.HideView();
                });
                return true;
            }

            // With no overlay open, false lets the default back navigation proceed.
            return false;
        }
    }
}
