using BrineNo.Models.Payments;
using BrineNo.Views.Base;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Payments
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FuturepayPaymentOptionsChoicePage : BaseContentPage
    {
        /// <summary>
        /// Represents the Futurepay Payment Options Choice page in XAML- provides two options for a Futurepay Payment: One-Off and Regular
        /// </summary>
        public FuturepayPaymentOptionsChoicePage(SubBasketGroup basketGroup, bool quickTopup = false, PaymentProcessorType paymentProcessorType = PaymentProcessorType.WORLDPAYREMOTEADMIN)
		{
			InitializeComponent ();
            // The XAML binds both panel taps and IsFuturepay, which hides the regular-payment
            // panel when false, to this view model's properties.
            BindingContext = new ViewModels.Payments.PaymentOptionsViewModel(basketGroup, quickTopup, paymentProcessorType);
        }
	}
}
