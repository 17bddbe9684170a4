namespace BrineNo.Models.Payments.Calendar
{
    /// <summary>
    /// A booking code as it appears on the calendar, and what it means.
    /// </summary>
    public class PurseCalendarKeyCode
    {
        public string Code { get; set; }

        public string Colour { get; set; }

        public string TextColour { get; set; }

        public string Description { get; set; }
    }
}
