using Plugin.Calendars;
using Plugin.Calendars.Abstractions;
using BrineNo.Extensions.Helpers;
using BrineNo.ViewModels.Base;
using BrineNo.ViewModels.Payments;
using BrineNo.Views.Activity;
using BrineNo.Views.Base;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Payments
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ReceiptPage : BaseContentPage
    {
        private BaseContentPage receiptPageRef;
        public ReceiptPage(int transactionID, int siteCustomerID, int siteID)
        {
            // The view model is bound before the layout is built.
            BindingContext = new ReceiptViewModel(transactionID, siteCustomerID, siteID);
        }

        public void InitializeView()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // InitializeComponent runs only when InitializeView is called, not in the
                // constructor, and is posted to the main thread so it may be called from a
                // background thread.
                InitializeComponent();
            });
        }
    }
}
