/*
 * Shows a list of help links and, when one is tapped, opens that link's title and URL in a web
 * view page.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using BrineNo.ViewModels.Help;
using BrineNo.Views.Base;

using BrineNo.Models;
using BrineNo.Views.Home;

namespace BrineNo.Views.Help
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class HelpPage : BaseContentPage
	{
		public HelpPage()
		{
			InitializeComponent();

			BindingContext = new HelpPageViewModel();
		}

		public void ItemTapped(object sender, ItemTappedEventArgs e)
		{
            var item = e.Item as BRINENOAppHelpLinks;
            ((RootMasterDetailPage)Application.Current.MainPage).Detail.Navigation.PushAsync(new GenericWebViewPage(item.Title, item.Url));
        }
	}
}
