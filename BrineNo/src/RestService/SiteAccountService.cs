/*
 * Fetches site-account data through RequestHandler, building each relative URL with
 * OnlinePathBuilder. Both calls are GET requests that use the handler's default authentication and
 * its status-code handling.
 */
using System.Threading.Tasks;
using BrineNo.Models;
using BrineNo.Models.User;
using BrineNo.Resources;

namespace BrineNo.RestService
{
    public static class SiteAccountService
    {
        /// <summary>
        /// These paths are relative to the base URL from RequestHandler.GetServerLocationURL.
        /// </summary>
        private static readonly string BASICSITEACCOUNTINFO = @"/GatewayWebapp/data/mobile/siteAccounts";
        private static readonly string SITEWEBAPP = @"/GatewayWebapp/data/mobile/gateway/sites/{siteID}/webappLocations";


        /// <summary>
        /// Find the basic site account if we know it by one of its linked codes
        /// </summary>
        /// <param name="linkCode">The link code for this account</param>
        /// <returns>Basic site account information</returns>
        public static async Task<WrappedResponse<SiteAccountResponse>> GetSiteAccountInfoFromLinkCodeAsync(string linkCode)
        {
            // The link code is added as a request parameter rather than as part of the path, and
            // the response comes back wrapped in WrappedResponse.
            return await new RequestHandler().SendRequestAsync<WrappedResponse<SiteAccountResponse>>(
                new OnlinePathBuilder(BASICSITEACCOUNTINFO).AddRequestParameter("linkCode", linkCode).Build()
            );
        }

        /// <summary>
        /// Get further info about a site webapp once we know details about the site account linked to this device
        /// This gets more information about the site than their basic account details
        /// </summary>
        /// <returns></returns>
        public static async Task<SiteWebapp> GetSiteWebapp()
        {
            // Uses the site of GlobalResources.Instance.SelectedAccount, so an account has to be
            // selected before this is called.
            return await new RequestHandler().SendRequestAsync<SiteWebapp>(
                new OnlinePathBuilder(SITEWEBAPP)
                    .SetSiteID(GlobalResources.Instance.SelectedAccount.SiteID)
                    .Build()
            );
        }
    }
}
