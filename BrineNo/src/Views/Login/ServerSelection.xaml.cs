/*
 * Code-behind for a compiled XAML page that loads its layout, then binds it to a server-selection
 * view model.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using BrineNo.ViewModels.Login;
using BrineNo.Views.Base;

namespace BrineNo.Views.Login
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ServerSelection : BaseContentPage
    {
        public ServerSelection()
        {
            InitializeComponent();
            // Each page instance gets its own new view model, so no state is shared between pages.
            BindingContext = new ServerSelectionViewModel();
        }
    }
}
