/*
 * Reusable Xamarin.Forms content view whose layout is defined in XAML compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Base
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AccountView : ContentView
    {
        public AccountView()
        {
            // Builds the child elements declared in the XAML; without this call the view stays
            // empty.
            InitializeComponent();
        }
    }
}
