namespace BrineNo.Models.Payments
{
    /// <summary>
    /// The provider behind a VMS payment, compared with a basket group's VmsSubProviderID. It
    /// shares <see cref="VmsSubProvider"/>'s numbers (Checkout is 3). Keep each number fixed.
    /// </summary>
    public enum VmsSubProviderType
    {
        SecureTrading = 4,
    }
}
