/*
 * Code-behind for a Xamarin.Forms view whose XAML layout is compiled at build time.
 */
using BrineNo.Resources;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Base
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AccountInactivePopupView : ContentView
    {
        public AccountInactivePopupView()
        {
            // Builds the elements declared in the XAML markup, so run it before touching any named
            // element.
            InitializeComponent();
        }
    }
}
