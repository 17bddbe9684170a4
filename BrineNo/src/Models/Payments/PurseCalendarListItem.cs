namespace BrineNo.Models.Payments
{
    /// <summary>
    /// A purse calendar the parent can open: one purse of one account at one site.
    /// </summary>
    public class PurseCalendarListItem
    {
        public int SiteId { get; set; }

        public int PurseId { get; set; }

        public string PurseName { get; set; }

        public int AccountId { get; set; }

        public string AccountName { get; set; }

        public int SiteCustomerId { get; set; }
    }
}
