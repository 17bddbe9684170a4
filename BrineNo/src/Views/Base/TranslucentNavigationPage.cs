using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;

namespace BrineNo.Views.Base
{
    /// <summary>
    /// Navigation page with a see-through bar, for the splash, welcome and sign-in pages whose
    /// backgrounds fill the screen.
    /// </summary>
    public class TranslucentNavigationPage : BaseNavigationPage
    {
        public TranslucentNavigationPage(Page root) : base(root)
        {
            BarBackgroundColor = Color.Transparent;
            BarTextColor = Color.White;
            Xamarin.Forms.PlatformConfiguration.iOSSpecific.NavigationPage.SetIsNavigationBarTranslucent(On<iOS>(), true);
        }
    }
}
