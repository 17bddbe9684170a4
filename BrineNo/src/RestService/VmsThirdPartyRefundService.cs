using System.Collections.Generic;
using System.Threading.Tasks;
using BrineNo.Models.User;
using BrineNo.Models.Vms;
using BrineNo.Resources;

namespace BrineNo.RestService
{
    public static class VmsThirdPartyRefundService
    {
        private static readonly string VMS_REFUNDS = @"/GatewayWebapp/data/sites/{siteID}/mobile/sitecustomers/{siteCustomerID}/vms/refunds";

        /// <summary>
        /// Ask for a refund from a VMS purse of the selected account's site. A refusal comes back
        /// as ErrorMessage, which is shown to the user as it is.
        /// </summary>
        public static async Task<WrappedResponse<IEnumerable<VmsThirdPartyRefundRequestPresentation>>> AddRefundRequestAsync(VmsThirdPartyRefundRequest refundRequest)
        {
            return await new RequestHandler().SendRequestAsync<WrappedResponse<IEnumerable<VmsThirdPartyRefundRequestPresentation>>>(
                new OnlinePathBuilder(VMS_REFUNDS)
                    .SetSiteID(GlobalResources.Instance.SelectedAccount.SiteID)
                    .SetSiteCustomerID(refundRequest.SiteCustomerId)
                    .Build(),
                refundRequest, RequestHandler.RequestType.POST);
        }
    }
}
