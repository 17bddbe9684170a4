using System.Collections.Generic;

namespace BrineNo.Models.Alerts
{
    /// <summary>
    /// A site user's alert configuration as the gateway holds it. Settings maps a
    /// MessageConfigSetting's MessageConfigID to its value as text: "true"/"false" for the
    /// in-app, push and e-mail switches, pence for the balance threshold, whole days for the
    /// reminders. The two flags come from the school's set-up and are only read.
    /// </summary>
    public class MessageConfig
    {
        public Dictionary<int, string> Settings { get; set; }

        /// <summary>
        /// The school bills the account monthly with a balance component, so balance alerts do not
        /// apply.
        /// </summary>
        public bool HasMonthlyBillingWithAccountBalanceComponent { get; set; }

        /// <summary>
        /// The school always shows the balance alert in the app; the parent cannot switch it off.
        /// </summary>
        public bool ForceAccountBalanceConfig { get; set; }
    }
}
