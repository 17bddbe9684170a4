using System.Collections.Generic;

namespace BrineNo.Models.Payments.Calendar
{
    /// <summary>
    /// The key of a calendar: what the session rows and the booking codes mean.
    /// </summary>
    public class PurseCalendarKey
    {
        public IEnumerable<PurseCalendarKeySession> Sessions { get; set; } = new List<PurseCalendarKeySession>();

        public IEnumerable<PurseCalendarKeyCode> Codes { get; set; } = new List<PurseCalendarKeyCode>();
    }
}
