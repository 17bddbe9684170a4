namespace BrineNo.Models.User
{
    /// <summary>
    /// The school a link code belongs to.
    /// </summary>
    public class BasicSiteResponse
    {
        public string Name { get; set; }
    }
}
