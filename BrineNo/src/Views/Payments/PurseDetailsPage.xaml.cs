using BrineNo.Models.Payments;
using BrineNo.Resources;
using BrineNo.ViewModels.Payments;
using BrineNo.Views.Base;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Payments
{
    /// <summary>
    /// One purse: its balance and refundable balance, with top-up, calendar, history and refund.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PurseDetailsPage : BaseContentPage
    {
        public PurseDetailsPage(PurseListItem purse)
        {
            InitializeComponent();

            BindingContext = new PurseDetailsViewModel(purse, QuickPayView, QuickRefundView, QuickPayConfirmationView);

            // The shared basket item from GlobalResources is added to this page's toolbar.
            ToolbarItems.Add(GlobalResources.Instance.BasketToolbarItem);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // The overlays are parked off-screen once the page has a parent height.
            QuickPayView.Initialize();
            QuickRefundView.Initialize();
            QuickPayConfirmationView.Initialize();
        }

        /// <summary>
        /// Back closes an open overlay first; true keeps the page, false lets navigation leave.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (QuickPayView.IsVisible)
            {
                Device.BeginInvokeOnMainThread(async () => await QuickPayView.HideView());
            }
            else if (QuickRefundView.IsVisible)
            {
                Device.BeginInvokeOnMainThread(async () => await QuickRefundView.HideView());
            }
            else if (QuickPayConfirmationView.IsVisible)
            {
                Device.BeginInvokeOnMainThread(async () => await QuickPayConfirmationView.HideView());
            }
            else
            {
                return false;
            }
            return true;
        }
    }
}
