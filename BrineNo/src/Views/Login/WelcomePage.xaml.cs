/*
 * Loads the welcome page's compiled XAML, binds it to a new view model and hides any navigation
 * bar above it.
 */
using BrineNo.Views.Base;
using BrineNo.ViewModels;

using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Login
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WelcomePage : BaseContentPage
    {
        public WelcomePage()
        {
            InitializeComponent();
            // Each page instance gets its own view model.
            BindingContext = new WelcomeViewModel();
            NavigationPage.SetHasNavigationBar(this, false);
        }
    }
}
