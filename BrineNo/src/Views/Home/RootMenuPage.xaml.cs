/*
 * Loads the root menu page from XAML, binds it to a new RootMenuViewModel, and exposes the
 * XAML-declared menu list through a public property.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using BrineNo.ViewModels.Home;
using BrineNo.Resources;
using Xamarin.Essentials;
using BrineNo.Utility;

namespace BrineNo.Views.Home
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RootMenuPage : ContentPage
    {
        public ListView ListView { get; set; }

        public RootMenuPage()
        {
            InitializeComponent();

            BindingContext = new RootMenuViewModel();
            // Assigned after InitializeComponent, because MenuItemsListView is only created when
            // the XAML is loaded.
            ListView = MenuItemsListView;
        }
    }
}
