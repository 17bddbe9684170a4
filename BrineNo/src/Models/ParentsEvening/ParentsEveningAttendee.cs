namespace BrineNo.Models.ParentsEvening
{
    /// <summary>
    /// A pupil or teacher taking part in a parents' evening meeting.
    /// </summary>
    public class ParentsEveningAttendee
    {
        public int AccountId { get; set; }

        public string DisplayName { get; set; }
    }
}
