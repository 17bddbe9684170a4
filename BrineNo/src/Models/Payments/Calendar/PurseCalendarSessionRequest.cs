namespace BrineNo.Models.Payments.Calendar
{
    /// <summary>
    /// A tapped calendar cell: the session and day of the selected month, and its current booking
    /// (null for none). After a successful choice SessionData holds the new booking.
    /// </summary>
    public class PurseCalendarSessionRequest
    {
        public int SessionId { get; set; }

        public int DayOfMonth { get; set; }

        public PurseCalendarSessionData SessionData { get; set; }
    }
}
