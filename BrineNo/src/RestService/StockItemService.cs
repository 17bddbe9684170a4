/*
 * Loads the product groups for the selected account's site with one GET request and prepares them
 * for a grouped list view. Groups without a name get a resource message as their heading before
 * ListViewGrouping.FromGroupData converts the list.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using BrineNo.Models;
using BrineNo.Models.Payments;
using BrineNo.Resources;
using BrineNo.Resources.Messages;
using BrineNo.Views.Base;

namespace BrineNo.RestService
{
    static class StockItemService
    {
        /// <summary>
        /// The path holds both site and account placeholders, and both are filled from the selected
        /// account.
        /// </summary>
        public static readonly string PRODUCTDETAILS = @"/GatewayWebapp/data/sites/{siteID}/mobile/accounts/{accountID}/productDetails";

        public static async Task<ObservableCollection<ListViewGrouping<ProductListItem>>> GetFullProductListAsync()
        {
            var sites = await new RequestHandler()
                .SendRequestAsync<List<Group<ProductListItem>>>(
                    new OnlinePathBuilder(PRODUCTDETAILS)
                        .SetSiteID(GlobalResources.Instance.SelectedAccount.SiteID)
                        .SetPathVariable("accountID", GlobalResources.Instance.SelectedAccount.AccountID.ToString())
                        .Build()
                );

            // A null or empty group name is replaced before conversion, so every displayed group
            // has a heading.
            foreach (Group<ProductListItem> site in sites)
            {
                if (string.IsNullOrEmpty(site.GroupName))
                {
                    site.GroupName = Messages.StockItemListPageOtherProducts;
                }
            }

            return ListViewGrouping<ProductListItem>.FromGroupData(sites);
        }
    }
}
