/*
 * Builds the request URL for one purse's calendar attachments in a given year and month, then
 * hands it, with the site id and purse name, to the shared attachment list base class.
 */
using BrineNo.ViewModels.Base;
using BrineNo.RestService;

namespace BrineNo.ViewModels.Calendar
{
    public class PurseCalendarDinnersAttachmentsListViewModel : AttachmentsListViewModel
    {
        public PurseCalendarDinnersAttachmentsListViewModel(int siteId, int purseId, string purseName, int year, int month) : base(BuildRequestUrl(siteId, purseId, year, month), siteId, purseName)
        {
        }

        /// <summary>
        /// Sets the site id and fills the purseId, year and month path variables of the calendar
        /// attachments list path.
        /// </summary>
        public static string BuildRequestUrl(int siteId, int purseId, int year, int month)
        {
            return new OnlinePathBuilder(AttachmentDownloadService.CALENDAR_ATTACHMENTS_LIST)
                .SetSiteID(siteId)
                .SetPathVariable("purseId", purseId)
                .SetPathVariable("year", year)
                .SetPathVariable("month", month)
                .Build();
        }
    }
}
