using System.Collections.Generic;

namespace BrineNo.Models.Payments
{
    /// <summary>
    /// The basket groups of one school, as listed at checkout.
    /// </summary>
    public class SiteSubBasketGroup
    {
        public string SiteName { get; set; }

        public List<SubBasketGroup> BasketGroups { get; set; } = new List<SubBasketGroup>();
    }
}
