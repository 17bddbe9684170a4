/*
 * Builds the compiled XAML page and gives it a new meeting selection view model as its binding
 * source.
 */
using BrineNo.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.ParentsEvening
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ParentsEveningMeetingSelectionPage
    {
        public ParentsEveningMeetingSelectionPage()
        {
            InitializeComponent();

            // Each page instance gets its own view model, set once the XAML elements exist.
            BindingContext = new ParentsEveningMeetingSelectionViewModel();
        }
    }
}
