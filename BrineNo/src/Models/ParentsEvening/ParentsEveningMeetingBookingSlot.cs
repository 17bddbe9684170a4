namespace BrineNo.Models.ParentsEvening
{
    /// <summary>
    /// One time slot of a pairing and its state for the signed-in parent.
    /// </summary>
    public class ParentsEveningMeetingBookingSlot
    {
        public BookingAvailability Status { get; set; }

        public MeetingPeriod MeetingPeriod { get; set; }

        /// <summary>
        /// The slot's text on the grid, e.g. "17:05".
        /// </summary>
        public string FormattedDisplay { get; set; }
    }
}
