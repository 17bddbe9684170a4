using BrineNo.ViewModels.Payments;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Payments
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FuturepayPaymentOptionsRegularPaymentPage
    {
        public FuturepayPaymentOptionsRegularPaymentPage(PaymentOptionsViewModel viewModel)
        {
            InitializeComponent();
            // Every XAML binding on this page, including the connection popup, reads from this
            // view model.
            BindingContext = viewModel;
            // Proceeding from this page sets up a recurring agreement, however the page was
            // reached.
            viewModel.IsRecurringPayment = true;
        }
    }
}
