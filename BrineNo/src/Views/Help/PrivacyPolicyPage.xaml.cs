/*
 * Code-behind for the privacy policy page: it builds the XAML layout, then binds it to a new
 * PrivacyPolicyViewModel.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using BrineNo.ViewModels.Help;
using BrineNo.Views.Base;

namespace BrineNo.Views.Help
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PrivacyPolicyPage : BaseContentPage
	{
		public PrivacyPolicyPage()
		{
			InitializeComponent();

            BindingContext = new PrivacyPolicyViewModel();
		}
	}
}
