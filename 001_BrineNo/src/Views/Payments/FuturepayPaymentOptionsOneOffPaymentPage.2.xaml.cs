using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using BrineNo.ViewModels;
using BrineNo.Utility;
using BrineNo.Views.Base;
using BrineNo.Models;
using BrineNo.Events;

namespace BrineNo.Views.Payments
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FuturepayPaymentOptionsOneOffPaymentPage : BaseContentPage
    {
        public FuturepayPaymentOptionsOneOffPaymentPage()
        {
            // Builds the compiled XAML layout and its template resources; code touching page
            // elements must run after this call.
            InitializeComponent();
        }
    }
}
