namespace BrineNo.Models.Payments
{
    /// <summary>
    /// One line of the basket. PaymentAmount is the line total in pence; it is also the update
    /// request body, so the whole line is sent back when it is edited.
    /// </summary>
    public class TransactionItem
    {
        public int TransactionItemId { get; set; }

        public int SiteId { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// The chosen variant of a shop item, if any.
        /// </summary>
        public string ModifierName { get; set; }

        /// <summary>
        /// The pupil the line is for.
        /// </summary>
        public string AccountName { get; set; }

        public int PaymentAmount { get; set; }

        /// <summary>
        /// The price of one unit, for lines bought by quantity.
        /// </summary>
        public int UnitPrice { get; set; }

        public int Quantity { get; set; }

        public bool PurchasableByQuantity { get; set; }

        /// <summary>
        /// Why the line cannot be paid as it is (e.g. out of stock); null when it is fine.
        /// </summary>
        public string Error { get; set; }
    }
}
