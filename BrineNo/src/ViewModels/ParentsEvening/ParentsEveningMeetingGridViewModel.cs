/*
 * Loads one parents' evening's summary and then every page of the parent's meetings, and shows the
 * meetings two at a time as rows of slots grouped by date. LoadMeetingsAsync runs from Initialize
 * and again whenever a request or schedule view model sends the completed message. It asks for the
 * meetings only when a summary came back, and it replaces the shown state only when both requests
 * return data. ShowMeetings turns the meetings list and firstMeetingIndex into the two column
 * meetings, the grouped rows and the paging flags, and the paging commands call it with the index
 * moved by two. Failures go through handlers that set requestFailed and choose between the
 * full-page failure view (nothing shown yet) and the retry popup (meetings shown). Cleanup drops
 * the two message subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.AppCenter.Crashes;
using BrineNo.Exceptions;
using BrineNo.Models.ParentsEvening;
using BrineNo.Models.User;
using BrineNo.Resources;
using BrineNo.Resources.Messages;
using BrineNo.RestService;
using BrineNo.Utility;
using BrineNo.ViewModels.Base;
using BrineNo.Views.Base;
using BrineNo.Views.Home;
using BrineNo.Views.ParentsEvening;
using Xamarin.Forms;

namespace BrineNo.ViewModels.ParentsEvening
{
    /// <summary>
    /// The booking grid of one parents' evening: the parent's meetings (pupil and teacher pairs)
    /// two at a time, side by side, with their slots in rows grouped by date. A slot tap books,
    /// moves or cancels; the notes of a meeting and the parent's schedule open from the header.
    /// </summary>
    public class ParentsEveningMeetingGridViewModel : BaseViewModel
    {
        /// <summary>
        /// This is the step of the paging commands and of the HasNextMeetings test only.
        /// ShowMeetings always takes the meetings at index and index + 1, so changing this value
        /// alone does not change how many columns appear.
        /// </summary>
        private const int MEETINGS_PER_PAGE = 2;

        /// <summary>
        /// The site and evening ids are used for every service call and are passed to each page
        /// pushed from here.
        /// </summary>
        private readonly int siteId;
        private readonly int meetingId;
        /// <summary>
        /// Starts empty so the Count checks in the failure handlers work before any load. It is
        /// replaced only by a load in which both requests returned data.
        /// </summary>
        private List<ParentsEveningMeeting> meetings = new List<ParentsEveningMeeting>();
        /// <summary>
        /// The index of the left column's meeting. It is kept across reloads so the parent stays on
        /// the same pair.
        /// </summary>
        private int firstMeetingIndex;
        /// <summary>
        /// Cleared at the start of each load and set by any failure handler. It stops
        /// ProcessMeetingQuantity from replacing the failure message with the none-available
        /// message.
        /// </summary>
        private bool requestFailed;

        private ParentsEveningSummary _parentsEveningSummary;
        private ParentsEveningMeeting _firstParentsEveningMeeting;
        private ParentsEveningMeeting _secondParentsEveningMeeting;
        private ObservableCollection<ListViewGrouping<ParentsEveningMeetingGridRow>> _meetingList;
        private bool _hasPreviousMeetings;
        private bool _hasNextMeetings;

        private readonly Command _previousMeetingsCommand;
        private readonly Command _nextMeetingsCommand;

        public ParentsEveningMeetingGridViewModel(int siteId, int meetingId)
        {
            this.siteId = siteId;
            this.meetingId = meetingId;

            PageTitle = Messages.ParentsEveningMeetingPageTitle;
            MeetingList = new ObservableCollection<ListViewGrouping<ParentsEveningMeetingGridRow>>();

            BookCommand = new Command(async request => await OpenRequestPageAsync(request as ParentsEveningRequest));
            NotesCommand = new Command(async meeting => await OpenNotesPageAsync(meeting as ParentsEveningMeeting));
            ScheduleCommand = new Command(async () => await OpenSchedulePageAsync());
            _previousMeetingsCommand = new Command(() => ShowMeetings(firstMeetingIndex - MEETINGS_PER_PAGE), () => HasPreviousMeetings);
            // Example with 5 meetings at index 2: this moves to 4, which shows meeting 4 alone on
            // the left, and HasNextMeetings becomes false because 4 + 2 < 5 is false.
            _nextMeetingsCommand = new Command(() => ShowMeetings(firstMeetingIndex + MEETINGS_PER_PAGE), () => HasNextMeetings);
            // The tap is taken only while the failure view offers a retry.
            TapToRefreshViewCommand = new Command(async () => await LoadMeetingsAsync(), () => RetryEnabled);

            // A booking, move, cancellation or note changes the slots, and a refused schedule
            // means the evening has changed: both reload the grid. MessagingCenter matches the
            // sender type exactly, so each sender gets its own subscription.
            MessagingCenter.Subscribe<ParentsEveningRequestViewModel>(this, AppConstants.PARENTS_EVENING_REQUEST_COMPLETED, sender => ReloadMeetings());
            MessagingCenter.Subscribe<ParentsEveningScheduleViewModel>(this, AppConstants.PARENTS_EVENING_REQUEST_COMPLETED, sender => ReloadMeetings());
        }

        protected override void Initialize()
        {
            base.Initialize();
            // The load is not awaited, so Initialize returns before any data arrives. The IsBusy
            // check in LoadMeetingsAsync keeps a message-triggered reload from running alongside
            // it.
            Task.Run(async () => await LoadMeetingsAsync());
        }

        #region Properties

        public ParentsEveningSummary ParentsEveningSummary
        {
            get => _parentsEveningSummary;
            set
            {
                _parentsEveningSummary = value;
                OnPropertyChanged(nameof(ParentsEveningSummary));
            }
        }

        /// <summary>
        /// The meeting of the left column.
        /// </summary>
        public ParentsEveningMeeting FirstParentsEveningMeeting
        {
            get => _firstParentsEveningMeeting;
            set
            {
                _firstParentsEveningMeeting = value;
                OnPropertyChanged(nameof(FirstParentsEveningMeeting));
            }
        }

        /// <summary>
        /// The meeting of the right column; null when the page has only one.
        /// </summary>
        public ParentsEveningMeeting SecondParentsEveningMeeting
        {
            get => _secondParentsEveningMeeting;
            set
            {
                _secondParentsEveningMeeting = value;
                OnPropertyChanged(nameof(SecondParentsEveningMeeting));
            }
        }

        public ObservableCollection<ListViewGrouping<ParentsEveningMeetingGridRow>> MeetingList
        {
            get => _meetingList;
            set
            {
                _meetingList = value;
                OnPropertyChanged(nameof(MeetingList));
            }
        }

        public bool HasPreviousMeetings
        {
            get => _hasPreviousMeetings;
            set
            {
                _hasPreviousMeetings = value;
                OnPropertyChanged(nameof(HasPreviousMeetings));
                // The CanExecute predicate reads this property, so ChangeCanExecute must follow
                // the field update for the button to refresh.
                _previousMeetingsCommand.ChangeCanExecute();
            }
        }

        public bool HasNextMeetings
        {
            get => _hasNextMeetings;
            set
            {
                _hasNextMeetings = value;
                OnPropertyChanged(nameof(HasNextMeetings));
                _nextMeetingsCommand.ChangeCanExecute();
            }
        }

        /// <summary>
        /// The parameter is the ParentsEveningRequest that ParentsEveningSlotConverter builds for
        /// the tapped tile.
        /// </summary>
        public ICommand BookCommand { get; }

        /// <summary>
        /// The parameter is the meeting whose notes are shown.
        /// </summary>
        public ICommand NotesCommand { get; }

        public ICommand ScheduleCommand { get; }

        public ICommand PreviousMeetingsCommand => _previousMeetingsCommand;

        public ICommand NextMeetingsCommand => _nextMeetingsCommand;

        #endregion

        #region Loading

        private void ReloadMeetings()
        {
            // If a load is already running, the IsBusy check drops this reload instead of queueing
            // it.
            Task.Run(async () => await LoadMeetingsAsync());
        }

        private async Task LoadMeetingsAsync()
        {
            // A trigger that arrives during a load is dropped rather than queued, so changes made
            // meanwhile appear only on the next load.
            if (IsBusy)
            {
                return;
            }

            IsBusy = true;
            // Hides the previous popup and clears the failure flag, so only this attempt's
            // handlers decide what is shown.
            IsRetryVisible = false;
            requestFailed = false;

            // The summary comes first. When it is null, the meetings request is skipped and
            // loadedMeetings stays null.
            ParentsEveningSummary summary = await SafeHttpSender.SafeCallHttpFunction(
                () => ParentsEveningService.GetParentsEveningSummaryAsync(siteId, meetingId),
                HandleRequestFailure,
                HandleCallException,
                HandleFailedConnectivity,
                () => { });

            List<ParentsEveningMeeting> loadedMeetings = null;
            if (summary != null)
            {
                loadedMeetings = await SafeHttpSender.SafeCallHttpFunction(
                    LoadAllMeetingsAsync,
                    HandleRequestFailure,
                    HandleCallException,
                    HandleFailedConnectivity,
                    () => { });
            }

            // When either request returned nothing, the meetings and summary already shown stay in
            // place. ShowFailure relies on this to choose the popup over the failure view.
            if (loadedMeetings != null)
            {
                ParentsEveningSummary = summary;
                PageTitle = summary.Name ?? PageTitle;
                // Example: a reload at index 4 that now finds 3 meetings shows from index 0
                // instead.
                meetings = loadedMeetings;

                // A reload keeps the parent on the same pair of meetings while they still exist.
                ShowMeetings(firstMeetingIndex < meetings.Count ? firstMeetingIndex : 0);
            }

            // With no failure, an empty list shows the none-available view and a non-empty list
            // hides the failure view. After a failure, the handler's message is left as it is.
            if (!requestFailed)
            {
                ProcessMeetingQuantity();
            }

            IsBusy = false;
        }

        /// <summary>
        /// Follows the pages of the bookings answer until one has no next page.
        /// </summary>
        private async Task<List<ParentsEveningMeeting>> LoadAllMeetingsAsync()
        {
            // The first request is made by site and evening id, and later requests follow the
            // NextPage link. A page with null Data adds nothing, but its NextPage is still
            // followed. An exception on any page ends the call without returning the pages already
            // collected.
            var result = new List<ParentsEveningMeeting>();

            PagedWrappedResponse<IList<ParentsEveningMeeting>> page = await ParentsEveningService.GetParentsEveningMeetingAsync(siteId, meetingId);
            while (page != null)
            {
                if (page.Data != null)
                {
                    result.AddRange(page.Data);
                }

                if (string.IsNullOrEmpty(page.NextPage))
                {
                    break;
                }

                page = await ParentsEveningService.GetParentsEveningMeetingAsync(page.NextPage);
            }

            return result;
        }

        /// <summary>
        /// Shows the meetings from index on, two at a time, and builds their rows: one group per
        /// date (in date order), and in it one row per slot position, the left meeting's slot
        /// beside the right meeting's.
        /// </summary>
        private void ShowMeetings(int index)
        {
            // A negative index is clamped to 0. An index past the end leaves both columns null and
            // the grid empty.
            firstMeetingIndex = Math.Max(index, 0);

            ParentsEveningMeeting first = meetings.ElementAtOrDefault(firstMeetingIndex);
            // On the last page of an odd count this is null, so the right column is empty.
            ParentsEveningMeeting second = meetings.ElementAtOrDefault(firstMeetingIndex + 1);

            var dates = new List<string>();
            // Dates are gathered from both meetings, so a date that only one meeting has still
            // gets a group, with the other side's tiles hidden.
            foreach (ParentsEveningMeeting meeting in new[] { first, second }.Where(m => m?.MeetingTimeslots != null))
            {
                dates.AddRange(meeting.MeetingTimeslots.Select(g => g.GroupName));
            }

            var groups = new ObservableCollection<ListViewGrouping<ParentsEveningMeetingGridRow>>();
            // Dates are made distinct by exact string. TryParse uses the current culture, and
            // names that do not parse sort last as DateTime.MaxValue. Because OrderBy is stable,
            // those names keep their first-seen order.
            foreach (string date in dates.Distinct().OrderBy(d => DateTime.TryParse(d, out DateTime parsed) ? parsed : DateTime.MaxValue))
            {
                List<ParentsEveningMeetingBookingSlot> leftSlots = SlotsOn(first, date);
                List<ParentsEveningMeetingBookingSlot> rightSlots = SlotsOn(second, date);

                var group = new ListViewGrouping<ParentsEveningMeetingGridRow>(date, true, true);
                // The row count is the longer side. Example: 3 left slots and 5 right slots give 5
                // rows, and Left is null in the last two.
                for (var i = 0; i < Math.Max(leftSlots.Count, rightSlots.Count); i++)
                {
                    group.Add(new ParentsEveningMeetingGridRow
                    {
                        Left = leftSlots.ElementAtOrDefault(i),
                        Right = rightSlots.ElementAtOrDefault(i),
                        TimeSlotDate = date
                    });
                }

                groups.Add(group);
            }

            FirstParentsEveningMeeting = first;
            SecondParentsEveningMeeting = second;
            // The collection is replaced whole, so the list view gets one property change instead
            // of one change per group.
            MeetingList = groups;

            HasPreviousMeetings = firstMeetingIndex > 0;
            // Example with 4 meetings at index 2: 2 + 2 < 4 is false, so there is no next page.
            HasNextMeetings = firstMeetingIndex + MEETINGS_PER_PAGE < meetings.Count;
        }

        private static List<ParentsEveningMeetingBookingSlot> SlotsOn(ParentsEveningMeeting meeting, string date)
        {
            // Joins the slots of every group with this date name and skips groups with null
            // ItemDetails. A null meeting or null timeslots gives an empty list, so the callers
            // can use Count safely.
            return meeting?.MeetingTimeslots?
                .Where(g => g.GroupName == date && g.ItemDetails != null)
                .SelectMany(g => g.ItemDetails)
                .ToList() ?? new List<ParentsEveningMeetingBookingSlot>();
        }

        private void ProcessMeetingQuantity()
        {
            if (meetings.Count > 0)
            {
                TapToRefreshAvailable = false;
                return;
            }

            // Makes the tap command's predicate true, so tapping the empty view runs the load
            // again.
            RetryEnabled = true;
            TapToRefreshViewMessage = Messages.ParentsEveningGridNoneAvailable;
            TapToRefreshAvailable = true;
        }

        #endregion

        #region Failures

        private void HandleRequestFailure(HttpCodeException e)
        {
            // The exception's ShouldRetry decides whether a retry is offered.
            ShowFailure(e.ShouldRetry);
        }

        private void HandleCallException(Exception e)
        {
            // Unexpected exceptions are reported to App Center and shown without a retry.
            Crashes.TrackError(e);
            ShowFailure(false);
        }

        /// <summary>
        /// With meetings shown the retry popup keeps them visible; otherwise the failure view
        /// takes the page. A refusal (e.g. 403, the evening is closed) offers no retry.
        /// </summary>
        private void ShowFailure(bool canRetry)
        {
            requestFailed = true;

            if (meetings.Count == 0)
            {
                RetryEnabled = canRetry;
                TapToRefreshViewMessage = canRetry ? Messages.ParentsEveningGridRetryMessage : Messages.ParentsEveningGridFailure;
                TapToRefreshAvailable = true;
            }
            else
            {
                IsRetryVisible = true;
                RetryEnabled = canRetry;
                RetryMessage = canRetry ? Messages.ParentsEveningGridRetryMessage : Messages.ParentsEveningGridFailure;
                // Reassigned on each failure; the popup's retry runs the same load.
                RetryPopupCommand = new Command(async () => await LoadMeetingsAsync());
            }
        }

        private void HandleFailedConnectivity()
        {
            requestFailed = true;
            // The connection popup shows in both cases. The full-page view, with its retry always
            // allowed, appears only when nothing is shown yet.
            IsFailedConnectionPopUpVisible = true;

            if (meetings.Count == 0)
            {
                RetryEnabled = true;
                TapToRefreshViewMessage = Messages.ParentsEveningMeetingSelectionNoConnection;
                TapToRefreshAvailable = true;
            }
        }

        #endregion

        #region Navigation

        /// <summary>
        /// Free slots are booked (or the booking moved there), the booked slot is cancelled;
        /// taken slots and the later slots of a long appointment do nothing.
        /// </summary>
        private async Task OpenRequestPageAsync(ParentsEveningRequest request)
        {
            // Taps during a load are ignored, as are requests that carry no slot.
            if (IsBusy || request?.BookingSlot == null)
            {
                return;
            }

            // Any status not listed here falls through with no action.
            switch (request.BookingSlot.Status)
            {
                case BookingAvailability.Available:
                case BookingAvailability.Conflicted:
                case BookingAvailability.ContinuationAvailable:
                case BookingAvailability.Booked:
                    await PushAsync(new ParentsEveningRequestPage(siteId, meetingId, request));
                    break;
            }
        }

        private async Task OpenNotesPageAsync(ParentsEveningMeeting meeting)
        {
            // The notes request carries the summary, so a tap before the first successful load
            // does nothing.
            if (IsBusy || meeting == null || ParentsEveningSummary == null)
            {
                return;
            }

            // Notes reuse the request page with a request that has no BookingSlot.
            await PushAsync(new ParentsEveningRequestPage(siteId, meetingId, new ParentsEveningRequest
            {
                ParentsEveningSummary = ParentsEveningSummary,
                Meeting = meeting
            }));
        }

        private async Task OpenSchedulePageAsync()
        {
            // This page can open before the summary has loaded; it then takes the current
            // PageTitle as its title.
            await PushAsync(new ParentsEveningSchedulePage(siteId, meetingId, ParentsEveningSummary?.Name ?? PageTitle));
        }

        private static async Task PushAsync(Page page)
        {
            // The cast throws if the main page is not a RootMasterDetailPage. The push goes onto
            // the Detail navigation stack, so the new page opens inside the detail pane.
            await ((RootMasterDetailPage)Application.Current.MainPage).Detail.Navigation.PushAsync(page);
        }

        #endregion

        public override void Cleanup()
        {
            base.Cleanup();

            // Matches the two subscriptions made in the constructor. Without these calls, a
            // completed request could still reload this grid after its page has gone.
            MessagingCenter.Unsubscribe<ParentsEveningRequestViewModel>(this, AppConstants.PARENTS_EVENING_REQUEST_COMPLETED);
            MessagingCenter.Unsubscribe<ParentsEveningScheduleViewModel>(this, AppConstants.PARENTS_EVENING_REQUEST_COMPLETED);
        }
    }
}
