/*
 * Payment plan component kinds, paying off account or trip balance debt; implicit values 0 and 1.
 */
namespace BrineNo.Models.Payments
{
    public enum PaymentPlanComponentType
    {
        ACCOUNT_BALANCE_DEBT_PAYOFF,
        TRIP_BALANCE_DEBT_PAYOFF
    }
}
