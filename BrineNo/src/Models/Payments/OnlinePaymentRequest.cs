using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace BrineNo.Models.Payments
{
    /// <summary>
    /// How to take the payment of a transaction: which payment options to offer, and the payment
    /// page to open (Url, with Params sent as a query when Get, otherwise posted). An empty Url
    /// means no page is needed.
    /// </summary>
    public class OnlinePaymentRequest
    {
        public bool AllowPaymentOptions { get; set; }

        public bool OneOffPayments { get; set; }

        public bool RecurringPayments { get; set; }

        public string Url { get; set; }

        public bool Get { get; set; }

        public Dictionary<string, string> Params { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Url with Params appended as an encoded query, after any query Url already has.
        /// </summary>
        public string GetGetUrl()
        {
            if (Params == null || Params.Count == 0)
            {
                return Url;
            }

            string query = string.Join("&", Params.Select(p => WebUtility.UrlEncode(p.Key) + "=" + WebUtility.UrlEncode(p.Value)));
            return Url + (Url != null && Url.Contains("?") ? "&" : "?") + query;
        }
    }
}
