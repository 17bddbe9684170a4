namespace BrineNo.Models.User
{
    /// <summary>
    /// Where a site's web application lives; forms are opened under BrinenoNgWebappUrl.
    /// </summary>
    public class SiteWebapp
    {
        public string BrinenoNgWebappUrl { get; set; }
    }
}
