using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BrineNo.Models.Payments;

namespace BrineNo.RestService.Payments
{
    /// <summary>
    /// Completed payments and refunds of a site customer, newest first, paged by payment date.
    /// An accountId or itemId of 0 means no filter on it.
    /// </summary>
    public static class PaymentHistoryService
    {
        private static readonly string PAYMENTS = @"/GatewayWebapp/data/sites/{siteID}/mobile/sitecustomers/{siteCustomerID}/payments";

        /// <summary>
        /// Payments after fromDate, or the latest page when fromDate is null.
        /// </summary>
        public static async Task<IList<PaymentHistoryDetails>> GetNewerPaymentsAsync(int siteId, int siteCustomerId, DateTime? fromDate, int accountId, int itemId)
        {
            return await GetPaymentsAsync("newer", siteId, siteCustomerId, fromDate, accountId, itemId);
        }

        /// <summary>
        /// The next page of payments before fromDate; an empty list means there are no more.
        /// </summary>
        public static async Task<IList<PaymentHistoryDetails>> GetOlderPaymentsAsync(int siteId, int siteCustomerId, DateTime? fromDate, int accountId, int itemId)
        {
            return await GetPaymentsAsync("older", siteId, siteCustomerId, fromDate, accountId, itemId);
        }

        private static async Task<IList<PaymentHistoryDetails>> GetPaymentsAsync(string direction, int siteId, int siteCustomerId, DateTime? fromDate, int accountId, int itemId)
        {
            OnlinePathBuilder builder = new OnlinePathBuilder(PAYMENTS)
                .SetSiteID(siteId)
                .SetSiteCustomerID(siteCustomerId)
                .AddRequestParameter("direction", direction)
                .AddRequestParameter("accountID", accountId)
                .AddRequestParameter("itemID", itemId);

            if (fromDate != null)
            {
                builder.AddRequestParameter("fromDate", fromDate.Value.ToString("o"));
            }

            return await new RequestHandler().SendRequestAsync<List<PaymentHistoryDetails>>(builder.Build());
        }
    }
}
