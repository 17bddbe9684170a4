/*
 * Builds the contact screen's tabs once, in the constructor. It walks the global site links in
 * order and adds a ContactPage for each link whose id has an entry in the global SiteInfo
 * dictionary and whose site is marked Active. Links with no entry or with an inactive site get no
 * tab.
 */
using System.Collections.ObjectModel;
using Xamarin.Forms;
using BrineNo.Models.Login;
using BrineNo.Resources;
using BrineNo.Resources.Messages;
using BrineNo.ViewModels.Base;
using BrineNo.Views.Contact;

namespace BrineNo.ViewModels.Contact
{
    public class RootContactViewModel : BaseViewModel
    {
        public ObservableCollection<Page> Tabs { get; set; }

        public RootContactViewModel()
        {
            PageTitle = Messages.RootContactPageTitle;

            ObservableCollection<Page> items = new ObservableCollection<Page>();
            foreach (var siteLink in GlobalResources.Instance.SiteLinks)
            {
                // ContainsKey is checked first because the dictionary indexer throws
                // KeyNotFoundException for a link with no site info.
                SiteInfo siteInfo = GlobalResources.Instance.SiteInfo.ContainsKey(siteLink.Item1)
                    ? GlobalResources.Instance.SiteInfo[siteLink.Item1]
                    : null;

                if (siteInfo != null && siteInfo.Active)
                {
                    items.Add(new ContactPage(siteInfo) { IconImageSource = "TabSchool.png" });
                }
            }

            // Assigned once, after the list is complete. Tabs does not raise a change
            // notification, so the list is in place before any view reads it.
            Tabs = items;
        }
    }
}
