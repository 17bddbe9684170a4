/*
 * Displays a parents' evening request page whose XAML bindings read from a view model built from
 * the constructor's site, message and request arguments.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using BrineNo.Models.ParentsEvening;
using BrineNo.Views.Base;
using BrineNo.ViewModels.ParentsEvening;

namespace BrineNo.Views.ParentsEvening
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ParentsEveningRequestPage : BaseContentPage
    {
        public ParentsEveningRequestPage(int siteId, int messageId, ParentsEveningRequest parentsEveningRequest)
        {
            InitializeComponent();
            // A new view model per page keeps each page's request state separate.
            BindingContext = new ParentsEveningRequestViewModel(siteId, messageId, parentsEveningRequest);
        }
    }
}
