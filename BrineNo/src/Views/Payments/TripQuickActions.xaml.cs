/*
 * Reusable Xamarin.Forms view whose layout is defined in its compiled XAML markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Payments
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TripQuickActions : ContentView
    {
        public TripQuickActions()
        {
            // Builds the XAML-defined children, so named elements exist only after this call.
            InitializeComponent();
        }
    }
}
