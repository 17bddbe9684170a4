namespace BrineNo.Models.Payments
{
    /// <summary>
    /// What every payable item (trip, shop item, purse) has in common.
    /// </summary>
    public abstract class ItemDetails
    {
        public int ItemID { get; set; }

        public string Name { get; set; }
    }
}
