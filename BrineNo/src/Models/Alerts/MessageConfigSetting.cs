using BrineNo.Utility;
using Xamarin.Forms;

namespace BrineNo.Models.Alerts
{
    /// <summary>
    /// One alert preference of a site user. The alert configuration view model exposes the stored
    /// values as strings through an indexer keyed by MessageConfigID; switches bind "[id]" as a
    /// boolean and criteria entries bind it through ValueBindingConverter. The IDs are the
    /// gateway's keys, so they must stay as they are.
    /// </summary>
    public class MessageConfigSetting
    {
        public static readonly MessageConfigSetting PurseBalanceAlert = new MessageConfigSetting(1);
        public static readonly MessageConfigSetting PurseBalanceEmail = new MessageConfigSetting(2);
        public static readonly MessageConfigSetting PurseBalanceMobile = new MessageConfigSetting(3);
        /// <summary>
        /// The balance (in pence) below which a balance alert is sent; shown in pounds.
        /// </summary>
        public static readonly MessageConfigSetting PurseBalanceThreshold = new MessageConfigSetting(4, new AlertConfigCurrencyConverter());

        public static readonly MessageConfigSetting EligibleTripAlert = new MessageConfigSetting(5);
        public static readonly MessageConfigSetting EligibleTripEmail = new MessageConfigSetting(6);
        public static readonly MessageConfigSetting EligibleTripMobile = new MessageConfigSetting(7);

        public static readonly MessageConfigSetting NewProductAlert = new MessageConfigSetting(8);
        public static readonly MessageConfigSetting NewProductEmail = new MessageConfigSetting(9);
        public static readonly MessageConfigSetting NewProductMobile = new MessageConfigSetting(10);

        public static readonly MessageConfigSetting ParentsEveningAlert = new MessageConfigSetting(11);
        public static readonly MessageConfigSetting ParentsEveningEmail = new MessageConfigSetting(12);
        public static readonly MessageConfigSetting ParentsEveningMobile = new MessageConfigSetting(13);

        public static readonly MessageConfigSetting ParentsEveningReminderAlert = new MessageConfigSetting(14);
        public static readonly MessageConfigSetting ParentsEveningReminderEmail = new MessageConfigSetting(15);
        public static readonly MessageConfigSetting ParentsEveningReminderMobile = new MessageConfigSetting(16);
        /// <summary>
        /// How many days before a parents' evening the reminder is sent.
        /// </summary>
        public static readonly MessageConfigSetting ParentsEveningReminderDays = new MessageConfigSetting(17);

        public static readonly MessageConfigSetting PayScheduleAlert = new MessageConfigSetting(18);
        public static readonly MessageConfigSetting PayScheduleEmail = new MessageConfigSetting(19);
        public static readonly MessageConfigSetting PayScheduleMobile = new MessageConfigSetting(20);
        /// <summary>
        /// How many days before a trip payment is due the reminder is sent.
        /// </summary>
        public static readonly MessageConfigSetting PayScheduleDays = new MessageConfigSetting(21);

        private MessageConfigSetting(int messageConfigID, IValueConverter valueBindingConverter = null)
        {
            MessageConfigID = messageConfigID;
            ValueBindingConverter = valueBindingConverter;
        }

        public int MessageConfigID { get; }

        /// <summary>
        /// Converts the stored string for display and back; null when the value is shown as
        /// stored.
        /// </summary>
        public IValueConverter ValueBindingConverter { get; }
    }
}
