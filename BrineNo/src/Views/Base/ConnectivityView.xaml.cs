/*
 * A content view that binds against its own new BaseViewModel, created each time the view is
 * constructed.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using BrineNo.ViewModels.Base;

namespace BrineNo.Views.Base
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ConnectivityView : ContentView
    {
        public ConnectivityView()
        {
            InitializeComponent();
            BindingContext = new BaseViewModel();
        }
    }
}
