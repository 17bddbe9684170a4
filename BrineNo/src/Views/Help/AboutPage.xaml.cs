/*
 * Builds a compiled-XAML page whose bindings resolve against an AboutViewModel it creates itself.
 */
using BrineNo.ViewModels.Help;
using BrineNo.Views.Base;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Help
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AboutPage : BaseContentPage
    {
        public AboutPage()
        {
            InitializeComponent();
            // Each page instance gets its own new view model.
            BindingContext = new AboutViewModel();
        }
    }
}
