using System.Collections.Generic;
using System.Threading.Tasks;
using BrineNo.Models;
using BrineNo.Models.Alerts;
using BrineNo.Resources;

namespace BrineNo.RestService
{
    /// <summary>
    /// The signed-in user's alerts, paged by alert message ID.
    /// </summary>
    public static class AlertService
    {
        /// <summary>
        /// Page size: a full page means there may be more to fetch.
        /// </summary>
        public const int ALERTS_PER_REQUEST = 20;

        private static readonly string ALERTS_NEWER = @"/GatewayWebapp/data/mobile/user/{userID}/alerts/newer/{messageID}";
        private static readonly string ALERTS_OLDER = @"/GatewayWebapp/data/mobile/user/{userID}/alerts/older/{messageID}";
        private static readonly string ALERT_STATUS = @"/GatewayWebapp/data/mobile/user/{userID}/alerts/{messageID}/status";
        private static readonly string ALERT = @"/GatewayWebapp/data/mobile/user/{userID}/alerts/{messageID}";
        private static readonly string MESSAGE_CONFIG = @"/GatewayWebapp/data/sites/{siteID}/mobile/siteUser/{siteUserID}/messageConfig";

        /// <summary>
        /// Up to ALERTS_PER_REQUEST alerts just above maxMessageID (the newest ones when it is 0),
        /// newest first; status null means any status.
        /// </summary>
        public static async Task<IList<Alert>> GetNewestAlertsAsync(int maxMessageID, int? status)
        {
            return await GetAlertsAsync(ALERTS_NEWER, maxMessageID, status);
        }

        /// <summary>
        /// Up to ALERTS_PER_REQUEST alerts just below minMessageID, newest first; an empty list
        /// means there are no older alerts.
        /// </summary>
        public static async Task<IList<Alert>> GetOlderAlertsAsync(int minMessageID, int? status)
        {
            return await GetAlertsAsync(ALERTS_OLDER, minMessageID, status);
        }

        public static async Task UpdateAlertStatusAsync(int alertMessageID, int status)
        {
            await new RequestHandler().SendRequestAsync<object>(
                new OnlinePathBuilder(ALERT_STATUS)
                    .SetPathVariable("userID", GlobalResources.Instance.CustomerLoginData.UserID)
                    .SetPathVariable("messageID", alertMessageID)
                    .AddRequestParameter("status", status)
                    .Build(),
                null, RequestHandler.RequestType.PUT);
        }

        public static async Task DeleteAlertAsync(int alertMessageID)
        {
            await new RequestHandler().SendRequestAsync<object>(
                new OnlinePathBuilder(ALERT)
                    .SetPathVariable("userID", GlobalResources.Instance.CustomerLoginData.UserID)
                    .SetPathVariable("messageID", alertMessageID)
                    .Build(),
                null, RequestHandler.RequestType.DELETE);
        }

        /// <summary>
        /// The site user's alert settings at one school, keyed by MessageConfigID.
        /// </summary>
        public static async Task<MessageConfig> GetMessageConfigAsync(int siteID, int siteUserID)
        {
            return await new RequestHandler().SendRequestAsync<MessageConfig>(
                new OnlinePathBuilder(MESSAGE_CONFIG)
                    .SetSiteID(siteID)
                    .SetPathVariable("siteUserID", siteUserID)
                    .Build());
        }

        /// <summary>
        /// Stores all of the site user's alert settings at one school; only Settings is sent.
        /// </summary>
        public static async Task UpdateMessageConfigAsync(int siteID, int siteUserID, Dictionary<int, string> settings)
        {
            await new RequestHandler().SendRequestAsync<object>(
                new OnlinePathBuilder(MESSAGE_CONFIG)
                    .SetSiteID(siteID)
                    .SetPathVariable("siteUserID", siteUserID)
                    .Build(),
                new MessageConfig { Settings = settings }, RequestHandler.RequestType.PUT);
        }

        private static async Task<IList<Alert>> GetAlertsAsync(string template, int messageID, int? status)
        {
            OnlinePathBuilder builder = new OnlinePathBuilder(template)
                .SetPathVariable("userID", GlobalResources.Instance.CustomerLoginData.UserID)
                .SetPathVariable("messageID", messageID)
                .AddRequestParameter("count", ALERTS_PER_REQUEST);

            if (status != null)
            {
                builder.AddRequestParameter("status", status.Value);
            }

            return await new RequestHandler().SendRequestAsync<List<Alert>>(builder.Build());
        }
    }
}
