namespace BrineNo.Models
{
    /// <summary>
    /// A help page of the parent information site.
    /// </summary>
    public class BRINENOAppHelpLinks
    {
        public string Title { get; set; }

        public string Description { get; set; }

        public string Url { get; set; }
    }
}
