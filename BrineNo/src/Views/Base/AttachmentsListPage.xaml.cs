/*
 * Compiled XAML page that builds its controls, then takes the attachments view model passed by its
 * caller as the binding context for them.
 */
using BrineNo.ViewModels.Base;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Base
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AttachmentsListPage : BaseContentPage
    {
        public AttachmentsListPage(AttachmentsListViewModel viewModel)
        {
            InitializeComponent();
            BindingContext = viewModel;
        }
    }
}
