/*
 * Page that binds a new AddressViewModel and, on cleanup, also cleans up its NameAndAddressView
 * child.
 */
using BrineNo.ViewModels.Settings;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Settings
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddressPage : Base.BaseContentPage
    {
        public AddressPage()
        {
            InitializeComponent();
            // Set after InitializeComponent, so the XAML-built elements already exist when
            // bindings apply.
            BindingContext = new AddressViewModel();
        }

        public override void Cleanup()
        {
            base.Cleanup();

            NameAndAddressView.Cleanup();
        }
    }
}
