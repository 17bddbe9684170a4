/*
 * Page code-behind that builds its XAML-compiled layout, then binds it to a freshly created
 * SavedCardDetailsViewModel.
 */
using BrineNo.ViewModels.Settings.PayAgreements;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Settings
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SavedCardDetailsPage
    {
        public SavedCardDetailsPage()
        {
            InitializeComponent();

            // Each page instance gets its own view model, so none of its state is shared.
            BindingContext = new SavedCardDetailsViewModel();
        }
    }
}
