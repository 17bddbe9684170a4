/*
 * Code-behind for the terms and conditions page, which loads its compiled XAML and then binds it
 * to a fresh TermsAndConditionsViewModel.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using BrineNo.ViewModels.Help;
using BrineNo.Views.Base;

namespace BrineNo.Views.Help
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TermsAndConditionsPage : BaseContentPage
	{
		public TermsAndConditionsPage()
		{
			InitializeComponent();

            BindingContext = new TermsAndConditionsViewModel();
		}
	}
}
