using System.Collections.Generic;
using System.Linq;
using BrineNo.Models.Payments;

namespace BrineNo.Models
{
    /// <summary>
    /// A shop item. Price is in pence; when PriceRequired the parent enters the price.
    /// </summary>
    public class ProductListItem : ItemDetails
    {
        public string Description { get; set; }

        public int Price { get; set; }

        public bool OutOfStock { get; set; }

        public bool LowStock { get; set; }

        public bool PriceRequired { get; set; }

        /// <summary>
        /// The variants to choose from (e.g. sizes), each with its price difference.
        /// </summary>
        public IEnumerable<ModifierOption> Modifiers { get; set; }

        public bool HasModifiers => Modifiers != null && Modifiers.Any();
    }
}
