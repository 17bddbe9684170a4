using System.Collections.Generic;

namespace BrineNo.Models.Payments.Calendar
{
    /// <summary>
    /// One month of a purse's booking calendar: the weekday columns, the weeks with their
    /// sessions, and the key to the session codes.
    /// </summary>
    public class PurseCalendar
    {
        /// <summary>
        /// Whether sessions can be booked or changed from the app.
        /// </summary>
        public bool OrderingEnabled { get; set; }

        /// <summary>
        /// Whether the month has attachments (e.g. menus).
        /// </summary>
        public bool HasAttachments { get; set; }

        public List<PurseCalendarDaySummary> Days { get; set; } = new List<PurseCalendarDaySummary>();

        public List<PurseCalendarWeekRow> Rows { get; set; } = new List<PurseCalendarWeekRow>();

        public PurseCalendarKey Key { get; set; }
    }
}
