using BrineNo.Resources;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Payments
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class QuickPayView : ContentView
    {
        /// <summary>
        /// All visibility, enabling and commands come from the bound view model, none from
        /// code-behind.
        /// </summary>
        public QuickPayView()
        {
            // Loads the compiled XAML layout; named elements exist only after this call.
            InitializeComponent();
        }
    }
}
