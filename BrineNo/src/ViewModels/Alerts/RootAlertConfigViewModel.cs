/*
 * Builds one alert-configuration tab for each site link that has an active SiteInfo entry in
 * GlobalResources. The same build runs again whenever a SITEINFO_CHANGED message arrives,
 * replacing the whole tab collection. Cleanup removes that subscription.
 */
using BrineNo.Resources;
using Messages = BrineNo.Resources.Messages;
using BrineNo.ViewModels.Base;
using BrineNo.Views.Alerts;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace BrineNo.ViewModels.Alerts
{
    public class RootAlertConfigViewModel : BaseViewModel
    {
        private ObservableCollection<Page> _tabs;
        public ObservableCollection<Page> Tabs
        {
            get => _tabs;
            set
            {
                _tabs = value;
                OnPropertyChanged(nameof(Tabs));
            }
        }

        public RootAlertConfigViewModel()
        {
            PageTitle = Messages.Messages.AlertConfigPageTitle;
            InitialiseTabs();
            // If the site info object changes, rebuild the tabs
            MessagingCenter.Subscribe<object>(this, AppConstants.SITEINFO_CHANGED, (sender) => InitialiseTabs());
        }


        private void InitialiseTabs()
        {
            // Only iOS tabs get an icon image; every other platform gets an empty source.
            string imageSource = Device.RuntimePlatform == Device.iOS ? "SchoolTab.png" : string.Empty;

            List<Page> tabs = new List<Page>();

            foreach (var link in GlobalResources.Instance.SiteLinks)
            {
                // A link with no SiteInfo entry gets null here and, like an inactive site,
                // produces no tab.
                Models.Login.SiteInfo info = GlobalResources.Instance.SiteInfo.ContainsKey(link.Item1) ? GlobalResources.Instance.SiteInfo[link.Item1] : null;

                if (info != null && info.Active)
                {
                    // Each tab receives the link's two values together with that site's SiteInfo.
                    tabs.Add(new AlertConfigPage(link.Item1, link.Item2, info) { IconImageSource = imageSource });
                }
            }

            // Assigning a new collection raises one Tabs change instead of one event per added
            // page.
            Tabs = new ObservableCollection<Page>(tabs);
        }

        public override void Cleanup()
        {
            base.Cleanup();
            MessagingCenter.Unsubscribe<object>(this, AppConstants.SITEINFO_CHANGED);
        }
    }
}
