/*
 * Wraps the parents' evening REST endpoints. Each method fills one of the path templates below
 * with site, meeting, account and staff ids, adds any query parameters, and sends one request
 * through a new RequestHandler, returning what it deserializes. Create, move and delete turn the
 * request's meeting date and slot period into UTC ISO 8601 times. They also add the logged-in
 * customer's name from GlobalResources, so that login data must be set before they run. Every call
 * taking a ParentsEveningRequest adds cohortId only when the meeting has one, and the class keeps
 * no state of its own.
 */
using BrineNo.Models.ParentsEvening;
using BrineNo.Models.Payments;
using BrineNo.Models.User;
using BrineNo.Resources;
using BrineNo.Views.Base;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace BrineNo.RestService
{
    public static class ParentsEveningService
    {
        /// <summary>
        /// Shared by the note read and update calls; the placeholder names here must match the keys
        /// passed to SetPathVariable exactly as spelled.
        /// </summary>
        private const string PARENTS_EVENING_NOTE = "/GatewayWebapp/data/sites/{siteID}/mobile/parentsevening/meetings/{meetingId}/account/{accountId}/staff/{staffAccountId}/parentsEveningNote";
        /// <summary>
        /// Has no account or staff placeholders; the create call sends those ids as query
        /// parameters instead.
        /// </summary>
        private const string PARENTS_EVENING_NEW_BOOKING = "/GatewayWebapp/data/sites/{siteID}/mobile/parentsevening/meetings/{meetingId}/customerAppointment";
        /// <summary>
        /// Used by both move (PUT) and delete (DELETE); the HTTP verb and the query parameters sent
        /// with it decide which operation runs.
        /// </summary>
        private const string PARENTS_EVENING_UPDATE_BOOKING = "/GatewayWebapp/data/sites/{siteID}/mobile/parentsevening/meetings/{meetingId}/account/{accountId}/staff/{staffAccountId}/customerAppointment";
        private const string PARENTS_EVENING_SUMMARY = "/GatewayWebapp/data/sites/{siteID}/mobile/parentsevening/meetings/{meetingId}";
        private const string PARENTS_EVENING_SCHEDULE = "/GatewayWebapp/data/sites/{siteID}/mobile/parentsevening/meetings/{meetingId}/bookings";
        /// <summary>
        /// Spells its placeholder meetingID, unlike the templates above, so the presentation call
        /// passes "meetingID" rather than "meetingId".
        /// </summary>
        private const string PARENTS_EVENING_SCHEDULE_PRESENTATION = "/GatewayWebapp/data/sites/{siteID}/mobile/parentsevening/meetings/{meetingID}/parent/{siteUserID}/parentSchedulePresentation";
        /// <summary>
        /// Public, unlike the other templates, so code elsewhere can build the report download URL
        /// itself; it also needs a fileName value.
        /// </summary>
        public const string PARENTS_EVENING_SCHEDULE_DOWNLOAD = "/GatewayWebapp/data/sites/{siteID}/mobile/parentsevening/meetings/{meetingID}/parent/{siteUserID}/downloadParentScheduleReport/{fileName}";

        /// <summary>
        /// Has no siteID placeholder, so GetEligibleMeetings skips SetSiteID and looks meetings up
        /// by user alone.
        /// </summary>
        private const string GET_ELIGIBLE_MEETINGS = "/GatewayWebapp/data/mobile/parentsevening/user/{userID}/meetings";

        /// <summary>
        /// Fetches one meeting's summary with a GET; the site id goes in through SetSiteID and the
        /// meeting id into {meetingId}.
        /// </summary>
        public static async Task<ParentsEveningSummary> GetParentsEveningSummaryAsync(int siteId, int meetingId)
        {
            string url = new OnlinePathBuilder(PARENTS_EVENING_SUMMARY)
             .SetSiteID(siteId)
             .SetPathVariable("meetingId", meetingId.ToString())
             .Build();


            return await new RequestHandler().SendRequestAsync<ParentsEveningSummary>(
                url: url, requestType: RequestHandler.RequestType.GET);
        }

        /// <summary>
        /// Builds the bookings URL for a site and meeting and hands it to the string overload,
        /// which sends the request.
        /// </summary>
        public static async Task<PagedWrappedResponse<IList<ParentsEveningMeeting>>> GetParentsEveningMeetingAsync(int siteId, int meetingId)
        {

            return await GetParentsEveningMeetingAsync(new OnlinePathBuilder(PARENTS_EVENING_SCHEDULE)
                .SetSiteID(siteId)
                .SetPathVariable("meetingId", meetingId.ToString())
                .Build());
        }

        /// <summary>
        /// Sends a GET to any already-built URL and deserializes a paged wrapper around the meeting
        /// list, so a caller holding a complete URL can reuse it without rebuilding.
        /// </summary>
        public static async Task<PagedWrappedResponse<IList<ParentsEveningMeeting>>> GetParentsEveningMeetingAsync(string url)
        {
            return await new RequestHandler().SendRequestAsync<PagedWrappedResponse<IList<ParentsEveningMeeting>>>(
                url: url, requestType: RequestHandler.RequestType.GET);
        }


        /// <summary>
        /// Reads the note for one parent and teacher pairing. Both account ids come from the
        /// request's Meeting, so Meeting, Account and Teacher must all be non-null.
        /// </summary>
        public static async Task<ParentsEveningNotes> GetParentsEveningNotesAsync(int siteId, int meetingId, ParentsEveningRequest parentsEveningRequest)
        {
            OnlinePathBuilder pathBuilder = new OnlinePathBuilder(PARENTS_EVENING_NOTE)
                .SetSiteID(siteId)
                .SetPathVariable("meetingId", meetingId.ToString())
                .SetPathVariable("accountId", parentsEveningRequest.Meeting.Account.AccountId.ToString())
                .SetPathVariable("staffAccountId", parentsEveningRequest.Meeting.Teacher.AccountId.ToString());

            // CohortId is nullable; the builder is reassigned so the value AddRequestParameter
            // returns is the one built below.
            if (parentsEveningRequest.Meeting.CohortId != null)
                pathBuilder = pathBuilder.AddRequestParameter("cohortId", parentsEveningRequest.Meeting.CohortId.Value.ToString());

            return await new RequestHandler().SendRequestAsync<ParentsEveningNotes>(
                url: pathBuilder.Build(), requestType: RequestHandler.RequestType.GET);
        }


        /// <summary>
        /// Same URL as the read call, but PUT sends the notes object as the body and the int reply
        /// is returned unchanged.
        /// </summary>
        public static async Task<int> UpdateParentsEveningNotesAsync(int siteId, int meetingId, ParentsEveningRequest parentsEveningRequest, ParentsEveningNotes parentsEveningNotes)
        {
            OnlinePathBuilder pathBuilder = new OnlinePathBuilder(PARENTS_EVENING_NOTE)
                .SetSiteID(siteId)
                .SetPathVariable("meetingId", meetingId.ToString())
                .SetPathVariable("accountId", parentsEveningRequest.Meeting.Account.AccountId.ToString())
                .SetPathVariable("staffAccountId", parentsEveningRequest.Meeting.Teacher.AccountId.ToString());

            if (parentsEveningRequest.Meeting.CohortId != null)
                pathBuilder = pathBuilder.AddRequestParameter("cohortId", parentsEveningRequest.Meeting.CohortId.Value.ToString());

            return await new RequestHandler().SendRequestAsync<int>(
                url: pathBuilder.Build(), requestType: RequestHandler.RequestType.PUT, requestData: parentsEveningNotes);
        }

        /// <summary>
        /// Books a new slot with a POST, sending the notes as the body; ids, times and the parent's
        /// name all travel as query parameters.
        /// </summary>
        public static async Task<int> CreateParentsEveningBookingAsync(int siteId, int meetingId, ParentsEveningRequest parentsEveningRequest, ParentsEveningNotes parentsEveningNotes)
        {
            // DateTime.Parse follows the current culture, so MeetingDate must be in a form that
            // culture reads; only its date part is kept below.
            DateTime meetingDate = DateTime.Parse(parentsEveningRequest.MeetingDate);
            OnlinePathBuilder pathBuilder = new OnlinePathBuilder(PARENTS_EVENING_NEW_BOOKING)
                .SetSiteID(siteId)
                .SetPathVariable("meetingId", meetingId.ToString())
                .AddRequestParameter("accountId", parentsEveningRequest.Meeting.Account.AccountId.ToString())
                .AddRequestParameter("staffAccountId", parentsEveningRequest.Meeting.Teacher.AccountId.ToString())
                .AddRequestParameter("startTime", DateTime.SpecifyKind(meetingDate.Date + parentsEveningRequest.BookingSlot.MeetingPeriod.StartTime, DateTimeKind.Utc).ToString("o"))
                .AddRequestParameter("endTime", DateTime.SpecifyKind(meetingDate.Date + parentsEveningRequest.BookingSlot.MeetingPeriod.EndTime, DateTimeKind.Utc).ToString("o"))
                .AddRequestParameter("parentName", GlobalResources.Instance.CustomerLoginData.FirstName + " " + GlobalResources.Instance.CustomerLoginData.LastName);
            if (parentsEveningRequest.Meeting.CohortId != null)
                pathBuilder = pathBuilder.AddRequestParameter("cohortId", parentsEveningRequest.Meeting.CohortId.Value.ToString());
            return await new RequestHandler().SendRequestAsync<int>(
                url: pathBuilder.Build(),
                requestType: RequestHandler.RequestType.POST,
                requestData: parentsEveningNotes);
        }

        /// <summary>
        /// Moves a booking with a PUT. newStartTime and newEndTime come from the request's slot on
        /// MeetingDate. startTime and endTime rebuild the existing slot from existingBookingDate
        /// and existingBookingSlot, so the old and new periods are sent in one call.
        /// </summary>
        public static async Task<int> MoveParentsEveningBookingAsync(int siteId, int meetingId, ParentsEveningRequest parentsEveningRequest, ParentsEveningNotes parentsEveningNotes, string existingBookingDate, ParentsEveningMeetingBookingSlot existingBookingSlot)
        {
            DateTime meetingDate = DateTime.Parse(parentsEveningRequest.MeetingDate);
            // Parsed separately because the existing booking can sit on a different date from the
            // new one.
            DateTime bookingDate = DateTime.Parse(existingBookingDate);
            OnlinePathBuilder pathBuilder = new OnlinePathBuilder(PARENTS_EVENING_UPDATE_BOOKING)
                .SetSiteID(siteId)
                .SetPathVariable("meetingId", meetingId.ToString())
                .SetPathVariable("accountId", parentsEveningRequest.Meeting.Account.AccountId.ToString())
                .SetPathVariable("staffAccountId", parentsEveningRequest.Meeting.Teacher.AccountId.ToString())
                .AddRequestParameter("newStartTime", DateTime.SpecifyKind(meetingDate.Date + parentsEveningRequest.BookingSlot.MeetingPeriod.StartTime, DateTimeKind.Utc).ToString("o"))
                .AddRequestParameter("newEndTime", DateTime.SpecifyKind(meetingDate.Date + parentsEveningRequest.BookingSlot.MeetingPeriod.EndTime, DateTimeKind.Utc).ToString("o"))
                .AddRequestParameter("startTime", DateTime.SpecifyKind(bookingDate.Date + existingBookingSlot.MeetingPeriod.StartTime, DateTimeKind.Utc).ToString("o"))
                .AddRequestParameter("endTime", DateTime.SpecifyKind(bookingDate.Date + existingBookingSlot.MeetingPeriod.EndTime, DateTimeKind.Utc).ToString("o"))
                .AddRequestParameter("parentName", GlobalResources.Instance.CustomerLoginData.FirstName + " " + GlobalResources.Instance.CustomerLoginData.LastName);
            if (parentsEveningRequest.Meeting.CohortId != null)
                pathBuilder = pathBuilder.AddRequestParameter("cohortId", parentsEveningRequest.Meeting.CohortId.Value.ToString());
            return await new RequestHandler().SendRequestAsync<int>(
                url: pathBuilder.Build(),
                requestType: RequestHandler.RequestType.PUT,
                requestData: parentsEveningNotes);
        }

        /// <summary>
        /// Cancels a booking with a DELETE and no body; the slot's start and end times are built
        /// the same way as in create.
        /// </summary>
        public static async Task<int> DeleteParentsEveningBookingAsync(int siteId, int meetingId, ParentsEveningRequest parentsEveningRequest)
        {
            DateTime meetingDate = DateTime.Parse(parentsEveningRequest.MeetingDate);
            OnlinePathBuilder pathBuilder = new OnlinePathBuilder(PARENTS_EVENING_UPDATE_BOOKING)
                .SetSiteID(siteId)
                .SetPathVariable("meetingId", meetingId.ToString())
                .SetPathVariable("accountId", parentsEveningRequest.Meeting.Account.AccountId.ToString())
                .SetPathVariable("staffAccountId", parentsEveningRequest.Meeting.Teacher.AccountId.ToString())
                .AddRequestParameter("startTime", DateTime.SpecifyKind(meetingDate.Date + parentsEveningRequest.BookingSlot.MeetingPeriod.StartTime, DateTimeKind.Utc).ToString("o"))
                .AddRequestParameter("endTime", DateTime.SpecifyKind(meetingDate.Date + parentsEveningRequest.BookingSlot.MeetingPeriod.EndTime, DateTimeKind.Utc).ToString("o"))
                .AddRequestParameter("parentName", GlobalResources.Instance.CustomerLoginData.FirstName + " " + GlobalResources.Instance.CustomerLoginData.LastName);
            if (parentsEveningRequest.Meeting.CohortId != null)
                pathBuilder = pathBuilder.AddRequestParameter("cohortId", parentsEveningRequest.Meeting.CohortId.Value.ToString());
            return await new RequestHandler().SendRequestAsync<int>(
                url: pathBuilder.Build(), requestType: RequestHandler.RequestType.DELETE);
        }

        /// <summary>
        /// Gets the parent's schedule for a meeting as a plain list; siteUserId fills {siteUserID}.
        /// </summary>
        public static async Task<List<ParentsEveningScheduleSimplifiedBookingPresentation>> GetParentsEveningSchedulePresentationAsync(int siteId, int meetingId, int siteUserId)
        {
            string url = new OnlinePathBuilder(PARENTS_EVENING_SCHEDULE_PRESENTATION)
             .SetSiteID(siteId)
             .SetPathVariable("meetingID", meetingId.ToString())
             .SetPathVariable("siteUserID", siteUserId.ToString())
             .Build();


            return await new RequestHandler().SendRequestAsync<List<ParentsEveningScheduleSimplifiedBookingPresentation>>(
                url: url, requestType: RequestHandler.RequestType.GET);
        }

        /// <summary>
        /// Fetches the user's eligible meetings as grouped data and converts them with
        /// ListViewGrouping.FromGroupData into a collection for grouped list display.
        /// </summary>
        public static async Task<ObservableCollection<ListViewGrouping<ParentsEveningMeetingListItem>>> GetEligibleMeetings(int siteUserId)
        {
            string url = new OnlinePathBuilder(GET_ELIGIBLE_MEETINGS)
             .SetPathVariable("userID", siteUserId.ToString())
             .Build();


            List<Group<ParentsEveningMeetingListItem>> items = await new RequestHandler().SendRequestAsync<List<Group<ParentsEveningMeetingListItem>>>(
                url: url, requestType: RequestHandler.RequestType.GET);

            return ListViewGrouping<ParentsEveningMeetingListItem>.FromGroupData(items);
        }
    }
}
