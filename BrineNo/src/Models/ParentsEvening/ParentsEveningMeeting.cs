using System.Collections.Generic;
using BrineNo.Models.Payments;

namespace BrineNo.Models.ParentsEvening
{
    /// <summary>
    /// One pupil–teacher pairing of a parents' evening with its time slots, grouped by date
    /// (GroupName is the date as a string DateTime.Parse accepts).
    /// </summary>
    public class ParentsEveningMeeting
    {
        public ParentsEveningAttendee Account { get; set; }

        public ParentsEveningAttendee Teacher { get; set; }

        /// <summary>
        /// The class the pairing belongs to, if any; sent back with bookings and notes.
        /// </summary>
        public int? CohortId { get; set; }

        /// <summary>
        /// Whether the parent has booked a slot for this pairing.
        /// </summary>
        public bool HasBooking { get; set; }

        public bool HasNotes { get; set; }

        /// <summary>
        /// How many consecutive slots one appointment takes.
        /// </summary>
        public int SlotCount { get; set; }

        public IList<Group<ParentsEveningMeetingBookingSlot>> MeetingTimeslots { get; set; }
    }
}
