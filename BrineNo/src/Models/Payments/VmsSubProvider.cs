/*
 * Sub-provider values; the only member, Checkout, has the explicit value 3.
 */
namespace BrineNo.Models.Payments
{
    public enum VmsSubProvider
    {
        Checkout = 3,
    }
}
