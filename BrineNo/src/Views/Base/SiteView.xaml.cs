/*
 * Code-behind for a reusable content view whose layout comes from compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Base
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SiteView : ContentView
    {
        public SiteView()
        {
            // Builds the XAML children; named elements stay unset until this runs.
            InitializeComponent();
        }
    }
}
