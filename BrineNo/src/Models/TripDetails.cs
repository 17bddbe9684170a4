using System.Collections.Generic;

namespace BrineNo.Models
{
    /// <summary>
    /// The full description of a trip: its requirement checkboxes and payment schedule.
    /// </summary>
    public class TripDetails
    {
        public string Description { get; set; }

        public List<TripCheckBox> CheckBoxes { get; set; } = new List<TripCheckBox>();

        public List<TripPaymentSchedule> PaymentSchedules { get; set; } = new List<TripPaymentSchedule>();

        public bool HasCheckBoxes => CheckBoxes != null && CheckBoxes.Count > 0;

        public bool HasPaymentSchedule => PaymentSchedules != null && PaymentSchedules.Count > 0;
    }
}
