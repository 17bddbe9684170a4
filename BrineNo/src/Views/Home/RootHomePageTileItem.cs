/*
 * Each tile builds a page of TargetType, passing Parameters to its constructor, and pushes it onto
 * the detail navigation of the app's main page. That main page must be a RootMasterDetailPage. The
 * isBusy flag drops taps that arrive while a push is still in progress.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Home
{
    public class RootHomePageTileItem
    {
        public RootHomePageTileItem()
        {
            TargetType = typeof(RootHomePage);
            TapCommand = new Command(async () => await OnTapped());
        }

        public string Title { get; set; }
        public string Icon { get; set; }
        public Type TargetType { get; set; }
        public object[] Parameters { get; set; }
        public ICommand TapCommand { get; set; }

        private bool isBusy = false;
        private async Task OnTapped()
        {
            if (!isBusy)
            {
                // The flag stays set until the awaited push finishes, so repeated taps do not
                // stack copies of the page.
                isBusy = true;
                // If Parameters is null, the parameterless constructor of TargetType is used.
                Page pushPage = (Page)Activator.CreateInstance(TargetType, Parameters);
                await ((RootMasterDetailPage)Application.Current.MainPage).Detail.Navigation.PushAsync(pushPage);

                isBusy = false;
            }
        }
    }
}
