/*
 * Code-behind for a Xamarin.Forms content view whose XAML is compiled at build time.
 */
namespace BrineNo.Views.Alerts
{
    [Xamarin.Forms.Xaml.XamlCompilation(Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class AlertConfigContentView : global::Xamarin.Forms.ContentView
    {
        public AlertConfigContentView()
        {
            // Builds the XAML-declared elements; named children stay null until this call returns.
            InitializeComponent();
        }
    }
}
