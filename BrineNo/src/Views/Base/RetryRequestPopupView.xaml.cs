/*
 * Code-behind for a Xamarin.Forms content view whose layout comes from compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Base
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RetryRequestPopupView : ContentView
    {
        public RetryRequestPopupView()
        {
            // Builds the XAML-declared child elements; without this call the view stays empty.
            InitializeComponent();
        }
    }
}
