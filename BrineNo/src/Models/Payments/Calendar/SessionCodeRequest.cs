using System;

namespace BrineNo.Models.Payments.Calendar
{
    /// <summary>
    /// A change of one day's session booking. OldSessionCode is what the app believes is booked
    /// now (null for nothing), so the gateway can spot a conflicting change; a null or empty
    /// SessionCode cancels the booking.
    /// </summary>
    public class SessionCodeRequest
    {
        public int SessionId { get; set; }

        public int PurseId { get; set; }

        public DateTime SessionDate { get; set; }

        public string SessionCode { get; set; }

        public string OldSessionCode { get; set; }
    }
}
