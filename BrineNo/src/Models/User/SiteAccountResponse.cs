namespace BrineNo.Models.User
{
    /// <summary>
    /// The school and pupil found for a link code, shown for confirmation before linking.
    /// </summary>
    public class SiteAccountResponse
    {
        public BasicSiteResponse Site { get; set; }

        public BasicAccountResponse Account { get; set; }
    }
}
