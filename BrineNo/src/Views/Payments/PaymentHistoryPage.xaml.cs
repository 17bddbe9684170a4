/*
 * Code-behind for a payment history page that builds its XAML view and binds it to a view model,
 * handing that model the page's SwitchSitePopUp; the back button closes that popup first when it
 * is showing.
 */
using System;
using BrineNo.ViewModels.Payments;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Payments
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PaymentHistoryPage
    {
        public PaymentHistoryPage()
        {
            InitializeComponent();
            // Parameterless form passes zero ids and an empty item name.
            BindingContext = new PaymentHistoryViewModel(0, 0,0,"", SwitchSitePopUp);
        }
        public PaymentHistoryPage(int siteId, int accountId,int itemId,string itemName)
        {
            InitializeComponent();
            BindingContext = new PaymentHistoryViewModel(siteId, accountId,itemId,itemName, SwitchSitePopUp);
        }
        protected override bool OnBackButtonPressed()
        {
            if (SwitchSitePopUp.IsVisible)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await SwitchSitePopUp.HideView();
                });
                // Returning true consumes the press, so the page stays while the popup hides.
                return true;
            }
            // False lets normal back navigation proceed.
            return false;
        }
    }
}
