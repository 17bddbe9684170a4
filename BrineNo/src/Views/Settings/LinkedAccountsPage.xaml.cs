/*
 * Shows the linked-accounts list bound to a new LinkedAccountsViewModel and stops rows from
 * staying highlighted; Cleanup removes the ItemSelected handler that the constructor attaches.
 */
using Xamarin.Auth;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using BrineNo.Resources;
using BrineNo.ViewModels.Settings;
using BrineNo.Views.Base;
using BrineNo.Utility;

namespace BrineNo.Views.Settings
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LinkedAccountsPage : BaseContentPage
    {

        public LinkedAccountsPage()
        {
            InitializeComponent();
            BindingContext = new LinkedAccountsViewModel();

            LinkedAccountsListView.ItemSelected += HandleItemSelected;
        }

        void HandleItemSelected(object sender, SelectedItemChangedEventArgs args)
        {
            // Clearing the selection at once means a tapped row is not left highlighted.
            LinkedAccountsListView.SelectedItem = null;
        }

        public override void Cleanup()
        {
            base.Cleanup();
            // Removing the handler here matches the constructor's subscription, so the list stops
            // calling this page once it is cleaned up.
            LinkedAccountsListView.ItemSelected -= HandleItemSelected;
        }

    }
}
