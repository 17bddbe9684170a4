using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Payments
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FuturepayPaymentOptionsOneOffPaymentPage : BrineNo.Views.Base.BaseContentPage
    {
        /// <summary>
        /// Code-behind for a XAML page; layout is compiled at build time.
        /// </summary>
        public FuturepayPaymentOptionsOneOffPaymentPage()
        {
            // Builds the controls from XAML; named elements stay null until this runs.
            InitializeComponent();
        }
    }
}
