using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Home
{
    /// <summary>
    /// Home tile view with image and text
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HomeTileView : ContentView
    {
        public HomeTileView()
        {
            // Builds the XAML; Icon, Title and TapCommand bind to the inherited BindingContext.
            InitializeComponent();
        }
    }
}
