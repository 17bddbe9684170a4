namespace BrineNo.Models.Payments.Receipt
{
    /// <summary>
    /// One line of a receipt; Total is in pence.
    /// </summary>
    public class ReceiptItem
    {
        public string Name { get; set; }

        /// <summary>
        /// The pupil the line was paid for.
        /// </summary>
        public string AccountName { get; set; }

        public int Quantity { get; set; }

        public string VatCode { get; set; }

        public int Total { get; set; }

        public bool GiftAid { get; set; }

        /// <summary>
        /// The quantity is shown when more than one was bought.
        /// </summary>
        public bool ShowQuantity => Quantity > 1;

        /// <summary>
        /// The VAT code is shown when the line has one.
        /// </summary>
        public bool ShowVat => !string.IsNullOrEmpty(VatCode);
    }
}
