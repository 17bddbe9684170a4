namespace BrineNo.Models
{
    /// <summary>
    /// A downloadable file. It is stored against an item (ItemID), a caterer (CatererID) or, when
    /// both are null, the customer; the download path is chosen in that order.
    /// </summary>
    public class AttachmentListEntry
    {
        public int? ItemID { get; set; }

        public int? CatererID { get; set; }

        /// <summary>
        /// The stored file name, used in the download path.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// The name shown in the list and given to the downloaded file.
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// The image shown for the file's type.
        /// </summary>
        public string FileTypeImage { get; set; }
    }
}
