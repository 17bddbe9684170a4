/*
 * Shows a compiled XAML page whose bindings resolve against a new view model built from the trip
 * item passed to the constructor.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using BrineNo.Models;
using BrineNo.Views.Base;
using BrineNo.ViewModels.Forms;

namespace BrineNo.Views.Forms
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class FormCompletionPage : BaseContentPage
	{
		public FormCompletionPage (TripListItem tripListItem)
		{
			InitializeComponent();
			BindingContext = new FormCompletionViewModel(tripListItem);
		}
	}
}
