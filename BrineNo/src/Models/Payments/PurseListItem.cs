using BrineNo.Interfaces;

namespace BrineNo.Models.Payments
{
    /// <summary>
    /// A prepayment purse of the selected account. Amounts are in pence.
    /// </summary>
    public class PurseListItem : ItemDetails, ISearchable
    {
        /// <summary>
        /// The purse balance; negative when money is owed.
        /// </summary>
        public int Balance { get; set; }

        /// <summary>
        /// How much can be refunded from the purse.
        /// </summary>
        public int RefundBalance { get; set; }

        /// <summary>
        /// Whether the purse has a booking calendar.
        /// </summary>
        public bool ShouldShowCalendar { get; set; }

        public bool IsInDebt => Balance < 0;

        public string GetSearchableName()
        {
            return Name;
        }
    }
}
