/*
 * Loads one site user's parents' evening schedule for a meeting, groups its bookings by day for a
 * grouped list, and lets the user expand a booking or download the schedule as a PDF. Initialize
 * posts LoadScheduleAsync to the main thread. Load failures go through SafeHttpSender to handlers
 * that set the retry, tap-to-refresh or connection state and mark requestFailed, which decides
 * whether ProcessBookingQuantity runs afterwards. Download results arrive through the downloader's
 * event, subscribed in the constructor and removed in Cleanup.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.AppCenter.Crashes;
using BrineNo.Exceptions;
using BrineNo.Interfaces;
using BrineNo.Models.ParentsEvening;
using BrineNo.Models.Payments;
using BrineNo.Resources;
using BrineNo.Resources.Messages;
using BrineNo.RestService;
using BrineNo.Utility;
using BrineNo.ViewModels.Base;
using BrineNo.Views.Base;
using BrineNo.Views.Home;
using BrineNo.Views.ParentsEvening;
using Plugin.Permissions.Abstractions;
using Xamarin.Forms;

namespace BrineNo.ViewModels.ParentsEvening
{
    class ParentsEveningScheduleViewModel : BaseViewModel
    {
	    private readonly int siteId;
	    private readonly int meetingId;
	    private readonly int siteUserId;
	    /// <summary>
	    /// Reset at the start of each load and set by every failure handler; while set,
	    /// ProcessBookingQuantity is skipped so its "none available" state cannot replace a failure
	    /// message.
	    /// </summary>
	    private bool requestFailed = false;
	    private readonly IDownloader downloader = DependencyService.Get<IDownloader>();
	    private readonly IOpenFile fileOpener = DependencyService.Get<IOpenFile>();
	    private string _meetingName;
	    private ObservableCollection<ListViewGrouping<ParentsEveningScheduleSimplifiedBookingPresentation>> _groupedBookings;
	    private bool _downloading;

	    public ParentsEveningScheduleViewModel(int siteId, int meetingId, string meetingName)
        {
			PageTitle = Messages.SchedulePageTitle;
			this.siteId = siteId;
            this.meetingId = meetingId;
            MeetingName = meetingName;
            // Looked up once from the site ID; both the schedule request and the download path use
            // it.
            this.siteUserId = GlobalResources.Instance.GetSiteUserIDFromSiteId(this.siteId);
            downloader.OnFileDownloaded += OnFileDownloaded;
	        // Starts as an empty grouping so the failure handlers and ProcessBookingQuantity can
	        // read GroupedBookings.Count before the first load completes.
	        GroupedBookings = ListViewGrouping<ParentsEveningScheduleSimplifiedBookingPresentation>.FromGroupData(new List<Group<ParentsEveningScheduleSimplifiedBookingPresentation>>());
        }

		#region commands
		/// <summary>
		/// The command parameter must be the tapped booking presentation, because it is cast
		/// directly to that type.
		/// </summary>
		public ICommand ExpandCommand => new Command((object o) => { ExpandBooking((ParentsEveningScheduleSimplifiedBookingPresentation)o); });
		public ICommand DownloadScheduleCommand => new Command(() => { DownloadSchedule(); });
		#endregion

		protected override void Initialize()
		{
			base.Initialize();
			
			// Posted to the main thread, so the page shows first and the list changes on the UI
			// thread.
			Device.BeginInvokeOnMainThread(async () => { await LoadScheduleAsync(); });
		}

		#region Public Properties

		public string MeetingName
		{
			get => _meetingName;
			set
			{
				this._meetingName = value;
				OnPropertyChanged("MeetingName");
			}
		}

		public ObservableCollection<ListViewGrouping<ParentsEveningScheduleSimplifiedBookingPresentation>> GroupedBookings
		{
			get => _groupedBookings;
			set
			{
				this._groupedBookings = value;
				OnPropertyChanged("GroupedBookings");
			}
		}

		public bool Downloading
		{
			get => _downloading;
			set
			{
				this._downloading = value;
				OnPropertyChanged("Downloading");
			}
		}

		#endregion

		#region Private Methods

		private async Task LoadScheduleAsync()
		{
			// IsBusy stops loads from overlapping: a retry or refresh tapped while a load is
			// running does nothing.
			if (!IsBusy)
			{
				IsBusy = true;

				IsRetryVisible = false;

				requestFailed = false;

				// HandleRequestFailure receives HttpCodeException failures. The lambda reports its
				// exception to App Center and shows the no-retry state. HandleFailedConnectivity
				// takes no arguments.
				var schedule =
					await SafeHttpSender.SafeCallHttpFunction(
						() => ParentsEveningService.GetParentsEveningSchedulePresentationAsync(siteId, meetingId, siteUserId),
						HandleRequestFailure,
						(e) =>
						{
							Crashes.TrackError(e);
							HandleFailureNoRetry(async () => { await LoadScheduleAsync(); });
						},
						HandleFailedConnectivity,
						() => { }
					);

				// A null result (a failed load) leaves the previous groups in place, so a failed
				// reload keeps showing earlier data; an empty one clears them.
				if (schedule != null)
				{

					List<Group<ParentsEveningScheduleSimplifiedBookingPresentation>> groupedBookings = new List<Group<ParentsEveningScheduleSimplifiedBookingPresentation>>();

					// The key is the weekday, two-digit day, month name and four-digit year in the
					// current culture, so bookings on the same calendar day share a group. Groups
					// keep the order in which their first booking appears in the result.
					foreach (IGrouping<string, ParentsEveningScheduleSimplifiedBookingPresentation> dayBookings in schedule.GroupBy(booking => booking.FromTime.ToString("dddd, dd MMMM yyyy")))
					{
						groupedBookings.Add(new Group<ParentsEveningScheduleSimplifiedBookingPresentation>
						{
							GroupName = dayBookings.Key,
							ItemDetails = dayBookings.ToList()
						});
					}

					GroupedBookings = ListViewGrouping<ParentsEveningScheduleSimplifiedBookingPresentation>.FromGroupData(groupedBookings);

				}

				// This runs only after a successful load; after a failure, the failure handler's
				// message stays on screen.
				if (!requestFailed)
				{
					ProcessBookingQuantity();
				}

				IsBusy = false;
			}
		}

		public void HandleRequestFailure(HttpCodeException e)
		{
			requestFailed = true;

			// On Forbidden, subscribers are told the request finished and the page pops back to
			// the meeting grid, with no retry offered.
			if(e.StatusCode == HttpStatusCode.Forbidden)
			{
				MessagingCenter.Send<ParentsEveningScheduleViewModel>(this, AppConstants.PARENTS_EVENING_REQUEST_COMPLETED);

				Device.BeginInvokeOnMainThread(async () => { await ReturnToMeetingGrid(); });

				return;
			}

			if (e.ShouldRetry)
			{
				// With nothing shown yet, the full-page tap-to-refresh view carries the retry.
				// With earlier data on screen, a retry popup appears over that data instead.
				if (GroupedBookings.Count == 0)
				{
					TapToRefreshAvailable = true;
					TapToRefreshViewMessage = Messages.ScheduleListPageRetryMessage;
					TapToRefreshViewCommand = new Command(async () => { await LoadScheduleAsync(); });
				}
				else
				{
					IsRetryVisible = true;
					RetryEnabled = true;
					RetryMessage = Messages.ScheduleListPageRetryMessage;
					RetryPopupCommand = new Command(async () => { await LoadScheduleAsync(); });
				}
			}
			else
			{
				HandleFailureNoRetry(async () => { await LoadScheduleAsync(); });
			}
		}

		/// <summary>
		/// Shows the failure message with no working retry: the tap-to-refresh view if the list is
		/// empty, otherwise the retry popup with retry disabled.
		/// </summary>
		private void HandleFailureNoRetry(Func<Task> retryFunction)
		{
			requestFailed = true;

			if (GroupedBookings.Count == 0)
			{
				TapToRefreshAvailable = true;
				TapToRefreshViewMessage = Messages.ScheduleListPageFailure;
				IsRetryVisible = false;
			}
			else
			{
				IsRetryVisible = true;
				RetryEnabled = false;
				RetryMessage = Messages.ScheduleListPageFailure;
			}

		}

		/// <summary>
		/// Sets the connection popup and the tap-to-refresh view whether or not earlier data is on
		/// screen.
		/// </summary>
		private void HandleFailedConnectivity()
		{
			requestFailed = true;

			IsFailedConnectionPopUpVisible = true;

			TapToRefreshAvailable = true;
			TapToRefreshViewMessage = Messages.SchedulePageConnectionFailed;
			TapToRefreshViewCommand = new Command(async () => { await LoadScheduleAsync(); });
		}

		/// <summary>
		/// If any day group exists, tap-to-refresh is hidden. Otherwise the "none available"
		/// message is shown with a command that reloads the schedule.
		/// </summary>
		public void ProcessBookingQuantity()
		{
			if (GroupedBookings.Count > 0)
			{
				TapToRefreshAvailable = false;
				return;
			}

			RetryEnabled = true;
			TapToRefreshAvailable = true;

			TapToRefreshViewMessage = Messages.SchedulePageNoneAvailable;
			TapToRefreshViewCommand = new Command(async () => { await LoadScheduleAsync(); });
		}

		/// <summary>
		/// Finds the first booking that the booking type's Equals matches to the tapped one,
		/// toggles its Expanded flag and stops searching.
		/// </summary>
		public void ExpandBooking(ParentsEveningScheduleSimplifiedBookingPresentation bookingTapped)
		{
			foreach(ListViewGrouping<ParentsEveningScheduleSimplifiedBookingPresentation> dayBookings in GroupedBookings)
			{
				foreach(ParentsEveningScheduleSimplifiedBookingPresentation booking in dayBookings)
				{
					if (booking.Equals(bookingTapped))
					{
						booking.Expanded = !booking.Expanded;
						return;
					}
				}
			}
		}

	    public async void DownloadSchedule()
	    {
		    // The permission check runs before the Downloading test, so a tap during a download
		    // may still ask for permission, but it starts nothing.
		    if (await AttachmentsListViewModel.HasPermission(Permission.Storage, Messages.PermissionStorageMessageHeading,
			    Messages.PermissionStorageMessageBody) && !Downloading)
		    {
				string url = new OnlinePathBuilder(ParentsEveningService.PARENTS_EVENING_SCHEDULE_DOWNLOAD)
					.SetSiteID(siteId)
					.SetPathVariable("meetingID", meetingId)
					.SetPathVariable("siteUserID", siteUserId)
					.SetPathVariable("fileName", $"{Uri.EscapeDataString(MeetingName)}{Messages.ScheduleFileNameEnding}.pdf")
					.Build();

				// Set before the ping so later taps are ignored while it runs; only
				// OnFileDownloaded clears it.
				Downloading = true;

				try
				{
					await UtilityService.CheckAuthenticatedPing();

					downloader.DownloadFile(
						RequestHandler.GetServerLocationURL()+url,
						Messages.ParentsEveningAttachmentsFolder,
						MeetingName
					);
				}
				catch
				{
					// If the ping or the start of the download throws, the code passes a Fail
					// status to the same handler, which shows the alert and resets Downloading.
					OnFileDownloaded(null, new BrineNo.Interfaces.DownloadEventArgs(DownloadEventArgs.DownloadStatus.Fail,string.Empty,0));
				}
			}
		}

		/// <summary>
		/// Raised by the downloader for every download it makes from the constructor until Cleanup;
		/// statuses other than Complete and Fail leave Downloading set.
		/// </summary>
		private async void OnFileDownloaded(object sender, BrineNo.Interfaces.DownloadEventArgs eventArgs)
		{
			if (eventArgs.FileSaved == BrineNo.Interfaces.DownloadEventArgs.DownloadStatus.Complete){

				fileOpener.OpenFile(eventArgs);

				Downloading = false;
			}
			else if (eventArgs.FileSaved == BrineNo.Interfaces.DownloadEventArgs.DownloadStatus.Fail)
			{
				await Application.Current.MainPage.DisplayAlert("Download failure", "There was a problem downloading the file, please try again later", Messages.MiscOk);
				Downloading = false;
			}
		}

		/// <summary>
		/// The downloader outlives this view model, so its handler is removed here.
		/// </summary>
		public override void Cleanup()
		{
			base.Cleanup();
			downloader.OnFileDownloaded -= OnFileDownloaded;
		}

		private async Task ReturnToMeetingGrid()
		{
			// Casts the main page to RootMasterDetailPage and its Detail to BaseNavigationPage;
			// any other page structure throws InvalidCastException.
			await ((BaseNavigationPage)((RootMasterDetailPage)Application.Current.MainPage).Detail)
				.PopToFirstPageOfType(typeof(ParentsEveningMeetingGridPage));
		}
        #endregion

    }
}
