/*
 * Builds the two alert tabs and the command that opens alert settings. The first tab lists only
 * alerts with status NEW, and the second passes null, which lists every alert. Tab icons are set
 * on iOS only, and other platforms get an empty string.
 */
using static BrineNo.Models.Alert;
using BrineNo.Resources;
using Messages = BrineNo.Resources.Messages;
using BrineNo.ViewModels.Base;
using BrineNo.Views.Alerts;
using BrineNo.Views.Home;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Xamarin.Forms;

namespace BrineNo.ViewModels.Alerts
{
    public class RootAlertsViewModel : BaseViewModel
    {

        /// <summary>
        /// The setter raises no property change, unlike the Tabs setter in the config view model.
        /// </summary>
        public ObservableCollection<Page> Tabs
        {
            get;
            set;
        }
        
        /// <summary>
        /// Each run pushes a new RootAlertConfigPage, which builds one tab for each active linked
        /// site.
        /// </summary>
        public ICommand ConfigureCommand
        {
            get;
            protected set;
        }
        
        public RootAlertsViewModel()
        {
            PageTitle = Messages.Messages.AlertsPageTitle;
            // Icon for the unread tab
            string unreadIconImageSource = Device.RuntimePlatform == Device.iOS ? "MailUnreadTab.png" : "";

            // Icon for the read tab
            string readIconImageSource = Device.RuntimePlatform == Device.iOS ? "MailReadTab.png" : "";

            // Tabs for Tabbed Page
            Tabs = new ObservableCollection<Page>()
            {
                new AlertListPage(AlertMessageStatus.NEW)
                {
                    IconImageSource = unreadIconImageSource
                },
                new AlertListPage(null)
                {
                    IconImageSource = readIconImageSource
                }
            };
            // Assumes the main page is a RootMasterDetailPage, and pushes a new config page on
            // each call.
            ConfigureCommand = new Command(async () => await ((RootMasterDetailPage)Application.Current.MainPage).Detail.Navigation.PushAsync(new RootAlertConfigPage()));
        }
    }
}
