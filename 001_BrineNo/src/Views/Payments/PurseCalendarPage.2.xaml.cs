using Newtonsoft.Json;
using Plugin.Permissions.Abstractions;
using BrineNo.Assets;
using BrineNo.Constants.ModelConstants;
using BrineNo.Models;
using BrineNo.Models.Financial;
using BrineNo.Models.ForteApi;
using BrineNo.ViewModels.Payments;
using BrineNo.Views.Base;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Payments
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class PurseCalendarPage : BaseContentPage
	{
		public PurseCalendarPage()
		{
			// This must run first, because it creates KeyView and applies any binding context set
			// in the markup.
			InitializeComponent();

			// This copies the context once, so a later replacement of the page's context will not
			// reach KeyView.
			KeyView.BindingContext = BindingContext;

		}

	}
}
