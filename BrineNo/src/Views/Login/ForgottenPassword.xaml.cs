/*
 * Builds the forgotten-password page from its compiled XAML, then gives each new page its own
 * ForgottenPasswordViewModel as binding source.
 */
using BrineNo.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Login
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ForgottenPassword : Views.Base.BaseContentPage
    {
        public ForgottenPassword()
        {
            InitializeComponent();
            BindingContext = new ViewModels.ForgottenPasswordViewModel();
        }
    }
}
