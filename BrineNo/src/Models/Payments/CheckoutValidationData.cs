using System.Collections.Generic;

namespace BrineNo.Models.Payments
{
    /// <summary>
    /// The gateway's check of a basket or transaction before payment. BasketError means the
    /// basket changed (MobileBasket holds it as it now stands); AddressError means the billing
    /// address was refused, with one message per problem in Errors.
    /// </summary>
    public class CheckoutValidationData
    {
        public bool BasketError { get; set; }

        public bool AddressError { get; set; }

        public IEnumerable<string> Errors { get; set; }

        public Basket MobileBasket { get; set; }
    }
}
