/*
 * Tabbed contact page whose compiled XAML builds the layout, then binds it to a new
 * RootContactViewModel.
 */
using BrineNo.Utility;
using BrineNo.ViewModels.Contact;
using BrineNo.Views.Base;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Contact
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class RootContactPage : BindableTabbedPage
	{
		public RootContactPage()
		{
			InitializeComponent();
			// Each page instance creates its own view model, assigned after the XAML-defined
			// elements exist.
			BindingContext = new RootContactViewModel();
		}
	}
}
