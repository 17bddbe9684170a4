namespace BrineNo.Models.Payments
{
    /// <summary>
    /// Payment methods that are compared with a basket group's PaymentProcessorID, so they share
    /// <see cref="PaymentProcessorType"/>'s numbers and must not reuse one of them. Keep each
    /// number fixed.
    /// </summary>
    public enum PaymentMethodType
    {
        SecureTradingPaypal = 14,
        SecureTradingGooglePay = 15,
        VmsSecureTradingCreditCard = 16,
    }
}
