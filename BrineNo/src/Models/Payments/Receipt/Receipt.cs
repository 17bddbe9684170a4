using System;
using System.Collections.Generic;

namespace BrineNo.Models.Payments.Receipt
{
    /// <summary>
    /// The receipt of a paid transaction. Amounts are in pence.
    /// </summary>
    public class Receipt
    {
        public int TransactionID { get; set; }

        public string SiteName { get; set; }

        public DateTime Date { get; set; }

        /// <summary>
        /// How the transaction was paid (e.g. "Card").
        /// </summary>
        public string PaymentMethod { get; set; }

        /// <summary>
        /// The payment provider's reference for the payment.
        /// </summary>
        public string PaymentReference { get; set; }

        public int Total { get; set; }

        /// <summary>
        /// Whether any item is gift aided (such items are marked with "*").
        /// </summary>
        public bool HasGiftAid { get; set; }

        public List<ReceiptItem> Items { get; set; } = new List<ReceiptItem>();

        /// <summary>
        /// The VAT charged, one line per VAT code.
        /// </summary>
        public List<ReceiptVatLine> VatLines { get; set; } = new List<ReceiptVatLine>();

        /// <summary>
        /// More than one VAT code applies, so each item shows its code and the VAT lines are
        /// listed.
        /// </summary>
        public bool HasMultipleVat => VatLines != null && VatLines.Count > 1;
    }
}
