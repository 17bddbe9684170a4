using BrineNo.Models.ParentsEvening;

namespace BrineNo.ViewModels.ParentsEvening
{
    /// <summary>
    /// One row of the parents' evening grid: the slot of the left meeting and the slot of the
    /// right meeting at the same position on one date. A side with no slot there is null, and
    /// its tile is hidden.
    /// </summary>
    public class ParentsEveningMeetingGridRow
    {
        public ParentsEveningMeetingBookingSlot Left { get; set; }

        public ParentsEveningMeetingBookingSlot Right { get; set; }

        /// <summary>
        /// The date of the row's group, as the gateway wrote it; it becomes the request's
        /// MeetingDate.
        /// </summary>
        public string TimeSlotDate { get; set; }
    }
}
