namespace BrineNo.Models.Payments.Calendar
{
    /// <summary>
    /// A session row label (SessionHeader) and the session's full name.
    /// </summary>
    public class PurseCalendarKeySession
    {
        public string SessionHeader { get; set; }

        public string SessionName { get; set; }
    }
}
