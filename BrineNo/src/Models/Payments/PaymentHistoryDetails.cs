using System;
using BrineNo.Interfaces;

namespace BrineNo.Models.Payments
{
    /// <summary>
    /// A past payment or refund. TransactionTotal is in pence and negative for a refund.
    /// </summary>
    public class PaymentHistoryDetails : ISearchable
    {
        public int TransactionId { get; set; }

        public int SiteId { get; set; }

        public DateTime? PaymentDate { get; set; }

        /// <summary>
        /// The names of the items paid for, joined for display.
        /// </summary>
        public string TransactionItemsDetails { get; set; }

        public int TransactionTotal { get; set; }

        public bool IsNegative => TransactionTotal < 0;

        public string GetSearchableName()
        {
            return TransactionItemsDetails;
        }
    }
}
