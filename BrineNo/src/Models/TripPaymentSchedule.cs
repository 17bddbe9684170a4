using System;

namespace BrineNo.Models
{
    /// <summary>
    /// One instalment of a trip's payment schedule; Amount is in pence.
    /// </summary>
    public class TripPaymentSchedule
    {
        public DateTime PaymentDate { get; set; }

        public int Amount { get; set; }
    }
}
