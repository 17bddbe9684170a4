/*
 * Payment plan states with implicit values: ACTIVE 0, SUSPENDED 1, CANCELLED 2.
 */
namespace BrineNo.Models.Payments
{
    public enum PaymentPlanStatus
    {
        ACTIVE,
        SUSPENDED,
        CANCELLED
    }
}
