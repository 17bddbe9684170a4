namespace BrineNo.Models.Payments
{
    /// <summary>
    /// A site customer's plan for paying off a debt in instalments, as found by the payment plan
    /// search. No member of it is read yet.
    /// </summary>
    public class PaymentPlan
    {
    }
}
