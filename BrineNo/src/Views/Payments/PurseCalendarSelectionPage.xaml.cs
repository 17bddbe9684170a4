/*
 * Code-behind for a compiled XAML page that builds its layout and binds it to a new calendar
 * selection view model.
 */
using BrineNo.Views.Base;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Payments
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class PurseCalendarSelectionPage : BaseContentPage
	{
		public PurseCalendarSelectionPage()
		{
			InitializeComponent();
			// Each page instance gets its own view model, so selection state is not shared between
			// pages.
			BindingContext = new PurseCalendarSelectionViewModel();
		}
	}
}
