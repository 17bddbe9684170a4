using Newtonsoft.Json;

namespace BrineNo.Models.Payments
{
    /// <summary>
    /// Implicit values 0 to 5; new members belong at the end so existing numbers stay the same.
    /// </summary>
    public enum TransactionStatus
    {
        Basket,
        Pending,
        Complete,
        FuturePayTemplate,
        /// <summary>
        /// Failed is returned when a payment/refund has been retried and
        /// allowed the maximum number of attempts. It does not mean that
        /// a single attempt has failed.
        /// </summary>
        Failed,
        /// <summary>
        /// A transaction that set up a regular payment agreement rather than taking a payment.
        /// </summary>
        Refund
    }
}
