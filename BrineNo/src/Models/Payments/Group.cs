using System.Collections.Generic;

namespace BrineNo.Models.Payments
{
    /// <summary>
    /// A named group of items as the gateway sends lists (e.g. trips or products per category).
    /// </summary>
    public class Group<T>
    {
        public string GroupName { get; set; }

        public List<T> ItemDetails { get; set; }
    }
}
