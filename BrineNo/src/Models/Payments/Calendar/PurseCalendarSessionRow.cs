using System.Collections.Generic;

namespace BrineNo.Models.Payments.Calendar
{
    /// <summary>
    /// One session (e.g. lunch) across a week. SessionData holds the booking of each day column;
    /// null means nothing is booked that day.
    /// </summary>
    public class PurseCalendarSessionRow
    {
        public int SessionId { get; set; }

        /// <summary>
        /// The row's label (the session's short name).
        /// </summary>
        public string SessionHeader { get; set; }

        public List<PurseCalendarSessionData> SessionData { get; set; } = new List<PurseCalendarSessionData>();
    }
}
