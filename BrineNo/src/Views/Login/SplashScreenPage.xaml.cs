/*
 * Compiled-XAML splash page that binds to a new SplashScreenViewModel and blocks the hardware back
 * button.
 */
using BrineNo.ViewModels.Login;
using BrineNo.Views.Base;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Login
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SplashScreenPage : BaseContentPage
    {
        public SplashScreenPage()
        {
            InitializeComponent();

            BindingContext = new SplashScreenViewModel();
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true marks the back press as handled, so the page is never left this way.
            return true;
        }
    }
}
