namespace BrineNo.Models.Payments.Calendar
{
    /// <summary>
    /// The booking of one session on one day: its code, drawn on Colour with TextColour (hex
    /// strings, e.g. "#FF0000").
    /// </summary>
    public class PurseCalendarSessionData
    {
        public string Code { get; set; }

        public string Colour { get; set; }

        public string TextColour { get; set; }

        /// <summary>
        /// Whether the parent may still change this booking.
        /// </summary>
        public bool CanChange { get; set; }
    }
}
