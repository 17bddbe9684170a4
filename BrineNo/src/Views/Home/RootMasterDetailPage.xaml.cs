/*
 * Builds the app shell, which wraps the given page in a BaseNavigationPage as the detail and
 * reacts to selections in the master menu list. Choosing the sign-out entry (target WelcomePage)
 * signs out and replaces the whole main page. Any other entry runs its command, then pushes a new
 * page of its target type. The selection handler attached in the constructor stays in place until
 * Cleanup detaches it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using BrineNo.RestService;
using BrineNo.Views.Base;
using BrineNo.Interfaces;
using BrineNo.Views.Login;

namespace BrineNo.Views.Home
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RootMasterDetailPage : MasterDetailPage, ICleanup
	{
		/// <summary>
		/// The default shell shows RootHomePage with the navigation bar visible.
		/// </summary>
		public RootMasterDetailPage () : this(new RootHomePage(), true)
		{
		}

        public RootMasterDetailPage(Page mainPage, bool hasNavigationBar)
        {
            InitializeComponent();

            MasterBehavior = MasterBehavior.SplitOnLandscape;
            // Detached again in Cleanup.
            MasterPage.ListView.ItemSelected += ListView_ItemSelectedAsync;
            BaseMasterDetailPage.Detail = new BaseNavigationPage(mainPage)
            {
                Style = Resources["NavigationPageStyle"] as Style,

            };
            NavigationPage.SetHasNavigationBar(this, hasNavigationBar);
        }

        public void Cleanup()
        {
            MasterPage.ListView.ItemSelected -= ListView_ItemSelectedAsync;
        }

        private async void ListView_ItemSelectedAsync(object sender, SelectedItemChangedEventArgs e)
        {
            // Clearing the selection lets the same entry be picked again. It also raises this
            // handler once more with a null item, which the null check below ends early.
            MasterPage.ListView.SelectedItem = null;

            RootMasterDetailPageMenuItem item = e.SelectedItem as RootMasterDetailPageMenuItem;
            if (item == null)
            {
                return;
            }

            //this is called when the user selects the "SignOut" item from the menu
            if (item.TargetType == typeof(WelcomePage))
            {
                RequestHandler.SignOut();
                IsPresented = false;
                // The menu is closed first, and the main page is swapped only after a half-second
                // wait.
                await Task.Delay(500);
                Application.Current.MainPage = new TranslucentNavigationPage(new WelcomePage());
                return;
            }

            if (item.OnClickCommand != null)
                item.OnClickCommand.Execute(null);

            if (item.TargetType != null)
            {
                Page pushPage = (Page)Activator.CreateInstance(item.TargetType, item.Parameters);

                // The page is still constructed, but it is pushed only if the page on top has a
                // different type. Picking the entry for the page already shown therefore adds
                // nothing to the stack.
                if (pushPage.GetType() != ((BaseNavigationPage)Detail).CurrentPage.GetType())
                    await Detail.Navigation.PushAsync(pushPage);
            }

            // Reached for every non-null item except sign-out, which closes the menu earlier.
            IsPresented = false;
        }
    }

    public class RootMasterDetailPageMenuItem
    {
        public RootMasterDetailPageMenuItem()
        {
            // A menu item with TargetType set to null only runs its OnClickCommand and pushes no
            // page.
            TargetType = typeof(RootHomePage);
        }

        public string Title { get; set; }

        public Type TargetType { get; set; }

        public object[] Parameters { get; set; }
        public System.Windows.Input.ICommand OnClickCommand { get; set; }
    }
}
