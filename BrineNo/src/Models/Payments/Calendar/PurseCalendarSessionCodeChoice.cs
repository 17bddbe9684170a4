namespace BrineNo.Models.Payments.Calendar
{
    /// <summary>
    /// One bookable option of a session (an empty Code cancels the booking). Colours are hex
    /// strings; MenuImageSource is an image URL.
    /// </summary>
    public class PurseCalendarSessionCodeChoice
    {
        public string Code { get; set; }

        public string Colour { get; set; }

        public string TextColour { get; set; }

        public string Description { get; set; }

        public string FormattedDisplay { get; set; }

        public string MenuDescription { get; set; }

        public string MenuImageSource { get; set; }

        public bool HasImage => !string.IsNullOrEmpty(MenuImageSource);
    }
}
