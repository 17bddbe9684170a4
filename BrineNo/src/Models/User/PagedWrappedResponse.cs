namespace BrineNo.Models.User
{
    /// <summary>
    /// One page of a paged gateway answer. NextPage is the path of the following page, or null
    /// on the last page.
    /// </summary>
    public class PagedWrappedResponse<T> : WrappedResponse<T>
    {
        public string NextPage { get; set; }
    }
}
