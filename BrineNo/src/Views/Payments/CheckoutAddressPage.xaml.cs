/*
 * Builds the checkout address page, binding it to a view model made from the basket group and
 * quick top-up flag, and cleans up its embedded name-and-address view alongside the base page.
 */
using BrineNo.ViewModels.Payments;
using BrineNo.Models.Payments;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Payments
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CheckoutAddressPage : Base.BaseContentPage
    {
        public CheckoutAddressPage(SubBasketGroup basketGroup, bool quickTopup = false)
        { 

            InitializeComponent();
            BindingContext = new CheckoutAddressViewModel(basketGroup, quickTopup);
            // Must follow InitializeComponent, which loads the XAML and assigns
            // NameAndAddressView.
            NameAndAddressView.RemoveTitleCell();
        }

        public override void Cleanup()
        {
            base.Cleanup();
            NameAndAddressView.Cleanup();
        }
    }
}
