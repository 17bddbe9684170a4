namespace BrineNo.Models.ParentsEvening
{
    /// <summary>
    /// A parents' evening the parent can book at, as listed per site.
    /// </summary>
    public class ParentsEveningMeetingListItem
    {
        public int SiteId { get; set; }

        public int ParentsEveningMeetingId { get; set; }

        public string Name { get; set; }
    }
}
