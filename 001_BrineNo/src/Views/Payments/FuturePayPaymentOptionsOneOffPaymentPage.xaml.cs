using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using BrineNo.Views.Base;
using BrineNo.ViewModels.Payments;
namespace BrineNo.Views.Payments
{ 
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FuturepayPaymentOptionsOneOffPaymentPage : BaseContentPage
    {
        /// <summary>
        /// Takes the shared PaymentOptionsViewModel, so this page reads and edits the same options
        /// state as other pages.
        /// </summary>
        public FuturepayPaymentOptionsOneOffPaymentPage (PaymentOptionsViewModel viewModel)
		{
			InitializeComponent ();

			// Set after InitializeComponent so bindings declared in XAML resolve against this view
			// model.
			this.BindingContext = viewModel;

		}
	}
}
