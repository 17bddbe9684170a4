/*
 * Code-behind for a Xamarin.Forms view whose XAML layout is compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Base
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FailedRequestView : ContentView
    {
        public FailedRequestView()
        {
            // Builds the XAML-declared children; without this the view stays empty.
            InitializeComponent();
        }
    }
}
