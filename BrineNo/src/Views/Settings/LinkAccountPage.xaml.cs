/*
 * Hosts the account-linking page, wiring its view model to the manual link view and letting the
 * hardware back button close an open overlay view before leaving the page.
 */
using System;
using BrineNo.ViewModels.Settings;
using BrineNo.Views.Base;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Settings
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LinkAccountPage : BaseContentPage
    {
        public LinkAccountPage()
        {
            InitializeComponent();

            // The view model is handed the XAML-created manual link view, so InitializeComponent
            // must run first or that field would still be null.
            this.BindingContext = new LinkAccountsViewModel(ManualLinkAccountView);
        }

        protected override bool OnBackButtonPressed()
        {
            // The manual view is checked before the confirm view, so if both are visible only the
            // manual one is hidden per press.
            if(ManualLinkAccountView.IsVisible)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await ManualLinkAccountView.HideView();
                });
                // Returning true consumes the back press, keeping the page on screen while the
                // view hides asynchronously.
                return true;
            }
            else if(ConfirmLinkAccountView.IsVisible)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await ConfirmLinkAccountView.HideView();
                });
                return true;
            }
            
            // No overlay is visible, so default back navigation proceeds.
            return false;
        }
    }
}
