using System.Collections.Generic;

namespace BrineNo.Models.Payments
{
    /// <summary>
    /// The parent's open basket: one group per transaction (a site customer's items to be paid
    /// together). Amounts are in pence.
    /// </summary>
    public class Basket
    {
        public List<SubBasketGroup> BasketItemGroups { get; set; } = new List<SubBasketGroup>();

        /// <summary>
        /// The total of every group.
        /// </summary>
        public int BasketTotal { get; set; }
    }
}
