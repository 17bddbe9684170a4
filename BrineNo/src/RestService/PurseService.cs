/*
 * Loads the purse list for the account currently selected in GlobalResources. It first fetches all
 * Vms organisation ids, then sends them as one comma-separated query parameter with a GET.
 */
using Microsoft.AppCenter.Crashes;
using BrineNo.Models;
using BrineNo.Models.Payments;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace BrineNo.RestService
{
    public static class PurseService
    {
        private const string PURSE_DETAILS = "/GatewayWebapp/data/sites/{siteID}/mobile/accounts/{accountID}/purseDetails";

        public static async Task<IList<PurseListItem>> GetAllPursesForCurrentSelectedAccountAsync()
        {
            // Awaited before the URL is built because its result is part of the query string; an
            // exception here stops the purse request.
            var vmsIds = await VmsOrganisationService.GetAllVmsOrganisationIdsAsync();
           
            RequestHandler requestHandler = new RequestHandler();

            string url = new OnlinePathBuilder(PURSE_DETAILS)
                .SetSiteID(Resources.GlobalResources.Instance.SelectedAccount.SiteID)
                .SetPathVariable("accountID", Resources.GlobalResources.Instance.SelectedAccount.AccountID.ToString())
                .AddRequestParameter("vmsOrganisationIds",
                    string.Join(",", vmsIds.Select(x => x.ToString()))).Build();

            // The null second argument leaves the request without body data.
            return await requestHandler.SendRequestAsync<IList<PurseListItem>>(url, null, RequestHandler.RequestType.GET);
        }
    }
}
