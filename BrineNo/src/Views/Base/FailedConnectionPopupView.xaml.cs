/*
 * Code-behind for a content view whose layout is compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Base
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class FailedConnectionPopupView : ContentView
	{
		public FailedConnectionPopupView ()
		{
			// Builds the child elements declared in the XAML.
			InitializeComponent ();
		}
	}
}
