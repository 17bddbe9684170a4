using System;
using System.Collections.Generic;

namespace BrineNo.Models.Settings.PayAgreements
{
    /// <summary>
    /// A regular payment agreement: Amount (pence) is paid every IntervalMultiplier units of
    /// IntervalUnitID from StartDate, NumPayments times (0 = until cancelled).
    /// </summary>
    public class RecurringPaymentDetails
    {
        /// <summary>
        /// The interval units offered, keyed by IntervalUnitID; the first is the default.
        /// </summary>
        public static List<KeyValuePair<int, string>> TimeUnits { get; } = new List<KeyValuePair<int, string>>
        {
            new KeyValuePair<int, string>(1, "Days"),
            new KeyValuePair<int, string>(2, "Weeks"),
            new KeyValuePair<int, string>(3, "Months"),
            new KeyValuePair<int, string>(4, "Years"),
        };

        public int PayAgreementID { get; set; }

        public int SiteID { get; set; }

        public string SiteName { get; set; }

        public int SiteCustomerID { get; set; }

        /// <summary>
        /// The transaction the agreement was set up with.
        /// </summary>
        public int TransactionID { get; set; }

        public int BankAccountID { get; set; }

        public int Amount { get; set; }

        public int IntervalMultiplier { get; set; }

        /// <summary>
        /// A key of <see cref="TimeUnits"/>.
        /// </summary>
        public int IntervalUnitID { get; set; }

        public DateTime StartDate { get; set; }

        public DateTime DateCreated { get; set; }

        /// <summary>
        /// How many payments to make: 0 means until cancelled, null that none was chosen yet.
        /// </summary>
        public int? NumPayments { get; set; }

        public int PaymentsMade { get; set; }

        /// <summary>
        /// The parent's own reference for the agreement.
        /// </summary>
        public string CustomerRef { get; set; }

        /// <summary>
        /// False until the first payment has succeeded.
        /// </summary>
        public bool Active { get; set; }

        /// <summary>
        /// What the agreement pays for.
        /// </summary>
        public string ItemText { get; set; }

        /// <summary>
        /// The agreement's heading in lists.
        /// </summary>
        public string HeaderText { get; set; }

        /// <summary>
        /// The agreement ends after a set number of payments.
        /// </summary>
        public bool IsLimited => NumPayments > 0;

        public bool CompletedAllPayments => IsLimited && PaymentsMade >= NumPayments;
    }
}
