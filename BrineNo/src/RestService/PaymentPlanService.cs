/*
 * Looks up a payment plan by site id and site customer id with one GET through
 * PaymentPlanRequestHandler, which takes an HttpMethod rather than the RequestType enum used by
 * the other services.
 */
using Newtonsoft.Json.Linq;
using BrineNo.Models.Payments;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace BrineNo.RestService
{
    public static class PaymentPlanService
    {
        private static readonly string PAYMENT_PLAN = "/payment-plans/search";
        public static async Task<PaymentPlan> GetPaymentPlanBySiteIdAndSiteCustomerId(long siteId,  long siteCustomerId)
        {
            // The template has no siteID placeholder, so both ids travel as query parameters.
            String url = new OnlinePathBuilder(PAYMENT_PLAN)
               .SetSiteID(siteId)
               .AddRequestParameter("site-id", siteId)
               .AddRequestParameter("site-customer-id", siteCustomerId)
               .Build();

            return await new PaymentPlanRequestHandler().SendRequestAsync<PaymentPlan>(
                url: url, requestType: HttpMethod.Get);
        }
    }
}
