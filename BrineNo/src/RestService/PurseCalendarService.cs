/*
 * Wraps the purse calendar endpoints: a monthly calendar and per-day session choices by GET,
 * single and batch session code submissions by POST and PUT, and the user's calendar choices as
 * grouped list data. Each method fills one path template with ids and date parts and sends one
 * request through a new RequestHandler.
 */
using BrineNo.Models.Payments;
using BrineNo.Models.Payments.Calendar;
using BrineNo.Models.User;
using BrineNo.Views.Base;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace BrineNo.RestService
{
	static class PurseCalendarService
	{
		/// <summary>
		/// Month and year go into the path as plain integers, with no padding.
		/// </summary>
		private static readonly string PURSE_CALENDAR = "/GatewayWebapp/data/sites/{siteID}/mobile/purseCalendar/siteCustomer/{siteCustomerId}/account/{accountID}/purse/{purseId}/month/{month}/year/{year}";
		/// <summary>
		/// Unlike the other templates, this one puts {siteID} right after /mobile/ rather than
		/// under sites/.
		/// </summary>
		private static readonly string PURSE_CALENDAR_SESSION_CHOICES = "/GatewayWebapp/data/mobile/{siteID}/purseCalendar/siteCustomer/{siteCustomerId}/account/{accountID}/purse/{purseId}/session/{sessionId}/day/{day}/month/{month}/year/{year}/sessionChoices";
		private static readonly string PURSE_CALENDAR_SESSION_CODE_REQUEST = "/GatewayWebapp/data/sites/{siteID}/mobile/purseCalendar/session/{sessionID}/account/{accountID}/sessiondata/processUpdate/calendar";
		/// <summary>
		/// Keyed by user only; no site id is set for it.
		/// </summary>
		private static readonly string PURSE_CALENDAR_SELECTION_CHOICES = "/GatewayWebapp/data/mobile/user/{userID}/calendarChoices";
		private static readonly string PURSE_CALENDAR_BATCH_SESSION_CODE_REQUEST = "/GatewayWebapp/data/sites/{siteID}/mobile/account/{accountID}/sessiondata/processBatchUpdate";
		/// <summary>
		/// Gets one month of a purse's calendar for an account; month and year go in as given, with
		/// no range check here.
		/// </summary>
		public static async Task<PurseCalendar> GetCalendarAsync(int siteId, int purseId, int accountId, int siteCustomerId,
		                                                         int month, int year)
		{
			string url = new OnlinePathBuilder(PURSE_CALENDAR)
			             .SetSiteID(siteId)
			             .SetPathVariable("siteCustomerId", siteCustomerId.ToString())
			             .SetPathVariable("accountID", accountId.ToString())
			             .SetPathVariable("purseId", purseId.ToString())
			             .SetPathVariable("month", month.ToString())
			             .SetPathVariable("year", year.ToString())
			             .Build();

			return await new RequestHandler().SendRequestAsync<PurseCalendar>(
				url: url, requestType: RequestHandler.RequestType.GET);
		}

		/// <summary>
		/// Posts one session code request; the session id in the path is read from the same object
		/// sent as the body, so path and body always name the same session.
		/// </summary>
		public static async Task<int> SubmitSessionCodeRequestAsync(int siteId, int accountId, SessionCodeRequest sessionCodeRequest)
		{
			string url = new OnlinePathBuilder(PURSE_CALENDAR_SESSION_CODE_REQUEST)
			             .SetSiteID(siteId)
			             .SetPathVariable("sessionID", sessionCodeRequest.SessionId.ToString())
			             .SetPathVariable("accountID", accountId.ToString())
			             .Build();

			return await new RequestHandler().SendRequestAsync<int>(
				url: url, requestType: RequestHandler.RequestType.POST, requestData: sessionCodeRequest);
		}
		/// <summary>
		/// Converts the grouped reply with ListViewGrouping.FromGroupData for grouped list display,
		/// as the eligible meetings call does.
		/// </summary>
		public static async Task<ObservableCollection<ListViewGrouping<PurseCalendarListItem>>> GetPurseCalendarChoices(int userId)
		{
			string url = new OnlinePathBuilder(PURSE_CALENDAR_SELECTION_CHOICES)
						 .SetPathVariable("userID", userId.ToString())
						 .Build();


			List<Group<PurseCalendarListItem>> items = await new RequestHandler().SendRequestAsync<List<Group<PurseCalendarListItem>>>(
				url: url, requestType: RequestHandler.RequestType.GET);

			return ListViewGrouping<PurseCalendarListItem>.FromGroupData(items);
		}
		/// <summary>
		/// Sends a list of session code requests in one PUT to an account-level URL with no session
		/// id, since each entry carries its own; returns the wrapped per-session data.
		/// </summary>
		public static async Task<WrappedResponse<List<PurseCalendarSessionData>>> SubmitBatchSessionCodeRequestAsync(int siteId, int accountId, List<SessionCodeRequest> sessionCodeRequests)
		{
			string url = new OnlinePathBuilder(PURSE_CALENDAR_BATCH_SESSION_CODE_REQUEST)
						 .SetSiteID(siteId)
						 .SetPathVariable("accountID", accountId.ToString())
						 .Build();

			return await new RequestHandler().SendRequestAsync<WrappedResponse<List<PurseCalendarSessionData>>>(
				url: url, requestType: RequestHandler.RequestType.PUT, requestData: sessionCodeRequests);
		}

		/// <summary>
		/// Gets the choices for one session on one day; day, month and year are separate path
		/// segments.
		/// </summary>
		public static async Task<PurseCalendarSessionChoices> GetSessionChoicesAsync(int siteId, int siteCustomerId, int accountId, int purseId, int sessionId, int day, int month, int year)
		{
			string url = new OnlinePathBuilder(PURSE_CALENDAR_SESSION_CHOICES)
						 .SetSiteID(siteId)
						 .SetPathVariable("siteCustomerId", siteCustomerId.ToString())
						 .SetPathVariable("accountID", accountId.ToString())
						 .SetPathVariable("purseId", purseId.ToString())
						 .SetPathVariable("sessionId", sessionId.ToString())
						 .SetPathVariable("day", day.ToString())
						 .SetPathVariable("month", month.ToString())
						 .SetPathVariable("year", year.ToString())
						 .Build();

			return await new RequestHandler().SendRequestAsync<PurseCalendarSessionChoices>(
				url: url, requestType: RequestHandler.RequestType.GET);
		}
	}
}
