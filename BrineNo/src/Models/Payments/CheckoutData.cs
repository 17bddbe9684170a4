using BrineNo.Models.User;

namespace BrineNo.Models.Payments
{
    /// <summary>
    /// The payer's name and billing address, sent when a transaction is prepared for payment.
    /// </summary>
    public class CheckoutData
    {
        public UserInfo UserInfo { get; set; }

        public Address Address { get; set; }
    }
}
