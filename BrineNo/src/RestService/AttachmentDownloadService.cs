using System.Collections.Generic;
using System.Threading.Tasks;
using BrineNo.Models;

namespace BrineNo.RestService
{
    public static class AttachmentDownloadService
    {
        /// <summary>
        /// Attachments (e.g. menus) of a purse calendar month.
        /// </summary>
        public const string CALENDAR_ATTACHMENTS_LIST = "/GatewayWebapp/data/sites/{siteID}/mobile/purseCalendar/purse/{purseId}/year/{year}/month/{month}/attachments";

        /// <summary>
        /// Downloads of a listed attachment, by whom it belongs to; fileName is put in as it is.
        /// </summary>
        public const string ITEM_PUBLIC_FILESTORE_DOWNLOAD = "/GatewayWebapp/data/sites/{siteID}/mobile/filestore/items/{itemID}/{fileName}";
        public const string CATERER_PUBLIC_FILESTORE_DOWNLOAD = "/GatewayWebapp/data/sites/{siteID}/mobile/filestore/caterers/{catererID}/{fileName}";
        public const string CUSTOMER_PUBLIC_FILESTORE_DOWNLOAD = "/GatewayWebapp/data/sites/{siteID}/mobile/filestore/customer/{fileName}";

        /// <param name="url">A built list path, e.g. from CALENDAR_ATTACHMENTS_LIST</param>
        public static async Task<List<AttachmentListEntry>> GetAttachmentListAsync(string url)
        {
            return await new RequestHandler().SendRequestAsync<List<AttachmentListEntry>>(url);
        }
    }
}
