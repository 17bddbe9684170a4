/*
 * Shows one alert's details: the constructor binds a view model built from the alert, and the XAML
 * layout loads only when InitializeView is called, on the main thread.
 */
using BrineNo.ViewModels.Alerts;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Alerts
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AlertDetailsPage : Base.BaseContentPage
    {
        bool _viewInitialized = false;
        public AlertDetailsPage(Models.Alert alert)
        {
            BindingContext = new AlertDetailsViewModel(alert);
        }

        public void InitializeView()
        {
            if (!_viewInitialized)
            {
                // The flag is set inside the queued action, so it turns true only after
                // InitializeComponent has run.
                Device.BeginInvokeOnMainThread(() =>
                {
                    InitializeComponent();
                    _viewInitialized = true;
                });
            }
        }
    }
}
