namespace BrineNo.Models.Payments
{
    /// <summary>
    /// The gateway's verdict on a basket change, with the basket as it now stands.
    /// </summary>
    public class BasketValidationData : ValidationData
    {
        public Basket MobileBasket { get; set; }
    }
}
