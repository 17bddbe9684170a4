namespace BrineNo.Models.ParentsEvening
{
    /// <summary>
    /// What a tap on the grid asks for: the slot of a pairing on a date. A null BookingSlot asks
    /// for the pairing's notes only.
    /// </summary>
    public class ParentsEveningRequest
    {
        public ParentsEveningSummary ParentsEveningSummary { get; set; }

        public ParentsEveningMeeting Meeting { get; set; }

        public ParentsEveningMeetingBookingSlot BookingSlot { get; set; }

        /// <summary>
        /// The slot's date, as a string DateTime.Parse accepts.
        /// </summary>
        public string MeetingDate { get; set; }
    }
}
