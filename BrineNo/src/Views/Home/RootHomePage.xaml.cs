/*
 * Home page binding a new RootHomeViewModel, with no navigation bar, showing the layout that
 * matches device orientation and ignoring the back button.
 */
using BrineNo.ViewModels.Home;
using BrineNo.Views.Base;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Home
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RootHomePage : BaseContentPage
    {
        public RootHomePage()
        {
            InitializeComponent();

            BindingContext = new RootHomeViewModel();
            NavigationPage.SetHasNavigationBar(this, false);
        }

		protected override void OrientationChanged(OrientationValue newOrientation)
        {
            base.OrientationChanged(newOrientation);

            // Only the layout matching the new orientation stays visible; any other value hides
            // both.
            PortraitContent.IsVisible = newOrientation == OrientationValue.Portrait;
            LandscapeContent.IsVisible = newOrientation == OrientationValue.Landscape;
        }

        /// <summary>
        /// Returning true consumes the back press, so it never pops this page.
        /// </summary>
        protected override bool OnBackButtonPressed() => true;
    }
}
