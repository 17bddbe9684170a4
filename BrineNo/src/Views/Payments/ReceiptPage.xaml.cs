/*
 * Creates the receipt view model from the three IDs when the page is constructed, but builds the
 * XAML layout only when InitializeView is first called, on the main thread.
 */
using BrineNo.ViewModels.Base;
using BrineNo.ViewModels.Payments;
using BrineNo.Views.Base;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Payments
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ReceiptPage : BaseContentPage
    {
        private bool viewInitialized;
        public ReceiptPage(int transactionID, int siteCustomerID, int siteID)
        {
            BindingContext = new ReceiptViewModel(transactionID, siteCustomerID, siteID);
        }

        public void InitializeView()
        {
            // The layout is built once, however often the receipt load is retried.
            if (viewInitialized)
                return;
            // The flag is set before dispatching, so a second call that arrives before the
            // main-thread work runs still returns early.
            viewInitialized = true;
            Device.BeginInvokeOnMainThread(() =>
            {
                InitializeComponent();
                // ItemsLayout and VatLayout exist only after InitializeComponent runs, so their
                // templates must be assigned after it.
                ItemsLayout.ItemTemplate = CreateReceiptItemTemplate();
                VatLayout.ItemTemplate = CreateVatLineTemplate();
            });
        }
    }
}
