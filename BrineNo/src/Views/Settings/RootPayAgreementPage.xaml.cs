/*
 * Tabbed settings page that builds its compiled XAML layout, then binds it to a new view model
 * instance.
 */
using BrineNo.Views.Base;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Settings
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RootPayAgreementPage : BindableTabbedPage
    {
        public RootPayAgreementPage()
        {
            InitializeComponent();
            // Set after InitializeComponent, so the XAML-declared bindings already exist and
            // resolve against this context.
            BindingContext = new ViewModels.Settings.RootPayAgreementViewModel();
        }
    }
}
