/*
 * Drives the page where a parent confirms, moves or cancels a parents' evening appointment, or
 * reads and edits the meeting notes. The constructor inspects the supplied request once: whether
 * BookingSlot is null, and the slot's status, pick the mode, which sets the page title, subtitle,
 * warnings and appointment text. Initialize starts a background notes fetch. The submit command
 * repeats the same mode decision to choose which ParentsEveningService call to make. Both paths
 * call through SafeHttpSender with their own failure handlers and each skips its work while IsBusy
 * is set; a completed request broadcasts PARENTS_EVENING_REQUEST_COMPLETED before popping back to
 * the meeting grid.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.AppCenter.Crashes;
using BrineNo.Exceptions;
using BrineNo.Models.ParentsEvening;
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
    public class ParentsEveningRequestViewModel : BaseViewModel
    {
        /// <summary>
        /// Bound to the confirm button; it is assigned at the end of the constructor and is also
        /// reused as the retry popup's command when a submit fails with a retryable error.
        /// </summary>
        public ICommand SubmitParentsEveningRequest { get; protected set; }
        
        private readonly int siteId;
        private readonly int meetingId;
        private readonly ParentsEveningRequest parentsEveningRequest;
        /// <summary>
        /// Request of the most recent submit attempt, kept so the retry popup can be given it as
        /// its command parameter.
        /// </summary>
        private ParentsEveningRequest lastRequest;

        private string _subTitle;
        private string _conflictWarning;
        private string _extendedMeetingWarning;
        private string _moveWarning;
        private string _appointmentText;
        private string _teacherNoteLabel;
        private string _teacherNote;
        private bool _allowParentNote;
        private bool _hasBooking;
        private string _parentNote;
        private string _parentsEveningRequestButtonText;

        /// <summary>
        /// Fills every display property from the request up front. The request must carry a Meeting
        /// and a ParentsEveningSummary, and in booking mode also MeetingDate and the slot's
        /// MeetingPeriod, since each is dereferenced here without a null check.
        /// </summary>
        public ParentsEveningRequestViewModel(int siteId, int meetingId, ParentsEveningRequest parentsEveningRequest)
        {
            this.siteId = siteId;
            this.meetingId = meetingId;
            this.parentsEveningRequest = parentsEveningRequest;

            ParentsEveningRequestButtonText = Messages.ParentsEveningButtonOK;
            
            AllowParentNote = parentsEveningRequest.ParentsEveningSummary.AllowParentsNotes;
            HasBooking = parentsEveningRequest.Meeting.HasBooking;

            // A null BookingSlot means the page only deals with notes; any slot means a booking
            // action chosen by its status.
            if(parentsEveningRequest.BookingSlot == null)
            {
                // Notes request
                PageTitle = Messages.ParentsEveningNotesTitle;
                // Notes are editable only when a booking exists and the summary allows parent
                // notes. Otherwise AllowParentNote is cleared even if the summary allowed it; for
                // example AllowParentsNotes true with HasBooking false gives the view subtitle and
                // false.
                if(parentsEveningRequest.Meeting.HasBooking && AllowParentNote)
                {
                    SubTitle = Messages.ParentsEveningAddNotes;
                }
                else
                {
                    SubTitle = Messages.ParentsEveningViewNotes;
                    AllowParentNote = false;
                }
            }
            else
            {
                // Booking request
                PageTitle = Messages.ParentsEveningBookingTitle;
                switch (parentsEveningRequest.BookingSlot.Status)
                {
                    // Conflicted and ContinuationAvailable slots are bookable just like Available
                    // ones; Conflicted only adds the conflict warning before the same
                    // move-or-create choice.
                    case BookingAvailability.Available:
                    case BookingAvailability.Conflicted:
                    case BookingAvailability.ContinuationAvailable:
                        if(parentsEveningRequest.BookingSlot.Status == BookingAvailability.Conflicted)
                        {
                            ConflictWarning = Messages.ParentsEveningSlotConflict;
                        }

                        // A meeting with SlotCount 2 or more, such as one spanning two slots,
                        // shows the extended-meeting warning; 1 or 0 leaves it null.
                        if(parentsEveningRequest.Meeting.SlotCount > 1)
                        {
                            ExtendedMeetingWarning = Messages.ParentsEveningExtendedMeeting;
                        }

                        // Finds the first timeslot group that holds a Booked slot; that group's
                        // name is used below as the date of the parent's existing booking.
                        var groupWithBooking = parentsEveningRequest.Meeting.MeetingTimeslots
                            .FirstOrDefault(group => group.ItemDetails.Any(slot => slot.Status == BookingAvailability.Booked));

                        // A move needs both the meeting's HasBooking flag and a Booked slot in the
                        // grid; if HasBooking is true but no group holds a Booked slot, the create
                        // wording is shown. This test matches the one in
                        // SubmitParentsEveningRequestAsync, so the subtitle agrees with the call
                        // that is made.
                        if(parentsEveningRequest.Meeting.HasBooking && groupWithBooking != null)
                        {
                            // Move meeting
                            var existingBookingDate = groupWithBooking.GroupName;
                            var bookedSlot = groupWithBooking.ItemDetails.First(slot => slot.Status == BookingAvailability.Booked);

                            SubTitle = Messages.ParentsEveningMoveBooking;
                            // Times are written as hours and minutes with a literal colon and
                            // dates as day/month/year. DateTime.Parse reads GroupName under the
                            // current culture and throws if it is not a date, which makes the
                            // constructor fail.
                            MoveWarning = string.Format(Messages.ParentsEveningMoveWarning, bookedSlot.MeetingPeriod.StartTime.ToString("hh\\:mm"), bookedSlot.MeetingPeriod.EndTime.ToString("hh\\:mm"), DateTime.Parse(existingBookingDate).ToString("dd/MM/yyyy"));
                            AppointmentText = string.Format(Messages.ParentsEveningAppointmentText, parentsEveningRequest.Meeting.Teacher.DisplayName, parentsEveningRequest.Meeting.Account.DisplayName, (parentsEveningRequest.BookingSlot.MeetingPeriod.StartTime).ToString("hh\\:mm"), (parentsEveningRequest.BookingSlot.MeetingPeriod.EndTime).ToString("hh\\:mm"), DateTime.Parse(parentsEveningRequest.MeetingDate).ToString("dd/MM/yyyy"));
                        }
                        else
                        {
                            // Create meeting
                            SubTitle = Messages.ParentsEveningConfirmBooking;
                            AppointmentText = string.Format(Messages.ParentsEveningAppointmentText, parentsEveningRequest.Meeting.Teacher.DisplayName, parentsEveningRequest.Meeting.Account.DisplayName, (parentsEveningRequest.BookingSlot.MeetingPeriod.StartTime).ToString("hh\\:mm"), (parentsEveningRequest.BookingSlot.MeetingPeriod.EndTime).ToString("hh\\:mm"), DateTime.Parse(parentsEveningRequest.MeetingDate).ToString("dd/MM/yyyy"));
                        }
                        break;
                    // Choosing a slot the parent already holds offers cancellation instead of
                    // booking.
                    case BookingAvailability.Booked:
                        // Remove meeting
                        SubTitle = Messages.ParentsEveningCancelBooking;
                        AppointmentText = string.Format(Messages.ParentsEveningAppointmentText, parentsEveningRequest.Meeting.Teacher.DisplayName, parentsEveningRequest.Meeting.Account.DisplayName, (parentsEveningRequest.BookingSlot.MeetingPeriod.StartTime).ToString("hh\\:mm"), (parentsEveningRequest.BookingSlot.MeetingPeriod.EndTime).ToString("hh\\:mm"), DateTime.Parse(parentsEveningRequest.MeetingDate).ToString("dd/MM/yyyy"));
                        break;
                }
            }

            // The lambda captures the constructor's request, so every run of the command,
            // including one from the retry popup, submits that same request.
            SubmitParentsEveningRequest = new Command(async () => { await SubmitParentsEveningRequestAsync(parentsEveningRequest); });
        }

        protected override void Initialize()
        {
            base.Initialize();

            // Runs on the thread pool without being awaited, so Initialize returns at once and the
            // note properties are filled in later.
            Task.Run(async () => await LoadParentsEveningNotesAsync());
        }

        private async Task LoadParentsEveningNotesAsync()
        {
            // Skips the fetch when IsBusy is already set or the meeting reports no notes; in that
            // case TeacherNote and ParentNote stay null.
            if(!IsBusy && parentsEveningRequest.Meeting.HasNotes)
            {
                // Hides any tap-to-refresh view left from an earlier failed load before trying
                // again.
                TapToRefreshAvailable = false;
                IsBusy = true;

                var notes = await SafeHttpSender.SafeCallHttpFunction(async () => await ParentsEveningService.GetParentsEveningNotesAsync(siteId, meetingId, parentsEveningRequest), HandleHttpCallFailureLoadingNotes, HandleCallExceptionLoadingNotes, HandleFailedConnectivity, () => { });

                // Only a non-null result overwrites the note properties.
                if(notes != null)
                {
                    TeacherNote = notes.TeacherNote;
                    ParentNote = notes.ParentNote;
                }

                IsBusy = false;
            }
        }

        private async Task SubmitParentsEveningRequestAsync(ParentsEveningRequest parentsEveningRequest)
        {
            if (!IsBusy)
            {
                IsBusy = true;

                // Starts at 1, so a BookingSlot status that matches no case below makes no service
                // call and is then handled as completed.
                var result = 1;

                // Saved before any call so a failure handler can hand the same request to the
                // retry popup.
                lastRequest = parentsEveningRequest;
                // Only the parent's note is sent; the teacher note always goes out as an empty
                // string.
                var notes = new ParentsEveningNotes { ParentNote = ParentNote, TeacherNote = string.Empty };

                if (parentsEveningRequest.BookingSlot == null)
                {
                    // Notes update
                    result = await SafeHttpSender.SafeCallHttpFunction(async () => await ParentsEveningService.UpdateParentsEveningNotesAsync(siteId, meetingId, parentsEveningRequest, notes), HandleHttpCallFailureSubmittingRequest, HandleCallExceptionSubmittingRequest, HandleFailedConnectivity, () => { });
                }
                else
                {
                    switch (parentsEveningRequest.BookingSlot.Status)
                    {
                        case BookingAvailability.Available:
                        case BookingAvailability.Conflicted:
                        case BookingAvailability.ContinuationAvailable:
                            // Booking update
                            var groupWithBooking = parentsEveningRequest.Meeting.MeetingTimeslots
                                .FirstOrDefault(group => group.ItemDetails.Any(slot => slot.Status == BookingAvailability.Booked));
                            
                            // Same move-or-create test as the constructor; the two must stay in
                            // step or the page would describe one action and perform another.
                            if (parentsEveningRequest.Meeting.HasBooking && groupWithBooking != null)
                            {
                                // Move meeting
                                var existingBookingDate = groupWithBooking.GroupName;
                                var bookedSlot = groupWithBooking.ItemDetails.First(slot => slot.Status == BookingAvailability.Booked);
                                // The old booking's date and Booked slot are passed along with the
                                // new request.
                                result = await SafeHttpSender.SafeCallHttpFunction(async () => await ParentsEveningService.MoveParentsEveningBookingAsync(siteId, meetingId, parentsEveningRequest, notes, existingBookingDate, bookedSlot), HandleHttpCallFailureSubmittingRequest, HandleCallExceptionSubmittingRequest, HandleFailedConnectivity, () => { });
                            }
                            else
                            {
                                // Create meeting
                                result = await SafeHttpSender.SafeCallHttpFunction(async () => await ParentsEveningService.CreateParentsEveningBookingAsync(siteId, meetingId, parentsEveningRequest, notes), HandleHttpCallFailureSubmittingRequest, HandleCallExceptionSubmittingRequest, HandleFailedConnectivity, () => { });
                            }
                            break;

                        case BookingAvailability.Booked:
                            // Remove meeting
                            result = await SafeHttpSender.SafeCallHttpFunction(async () => await ParentsEveningService.DeleteParentsEveningBookingAsync(siteId, meetingId, parentsEveningRequest), HandleHttpCallFailureSubmittingRequest, HandleCallExceptionSubmittingRequest, HandleFailedConnectivity, () => { });
                            break;
                    }
                }
            
                // 1 broadcasts completion and returns to the grid, 2 shows the non-retryable
                // error, and 3 is a clash. Any other value only clears IsBusy, which leaves the
                // page open with whatever the failure handlers set.
                switch (result)
                {
                    case 1:
                        MessagingCenter.Send(this, AppConstants.PARENTS_EVENING_REQUEST_COMPLETED);
                        await ReturnToMeetingGrid();
                        break;

                    case 2:
                        HandleGenericFailureSubmittingRequest();
                        break;

                    // A clash still reports completion so the meeting grid reloads, and the alert is
                    // awaited on the main thread before navigating back so the parent sees why the
                    // request did not go through.
                    case 3:
                        MessagingCenter.Send(this, AppConstants.PARENTS_EVENING_REQUEST_COMPLETED);
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await Application.Current.MainPage.DisplayAlert("", Messages.ParentsEveningRequestConflictError, Messages.AlertOK);
                            await ReturnToMeetingGrid();
                        });
                        break;
                }

                // Cleared here, after the result is handled, so another tap during the call is
                // ignored rather than sending a second request.
                IsBusy = false;
            }
        }

        /// <summary>
        /// Handles HTTP errors from every submit call, whether a notes update, create, move or
        /// delete.
        /// </summary>
        private void HandleHttpCallFailureSubmittingRequest(HttpCodeException e)
        {
            switch (e.StatusCode)
            {
                // Forbidden is not retryable; the request is treated as finished and the app
                // returns to the meeting grid so it can refresh.
                case HttpStatusCode.Forbidden:
                    MessagingCenter.Send(this, AppConstants.PARENTS_EVENING_REQUEST_COMPLETED);
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await ReturnToMeetingGrid();
                    });
                    break;
                default:
                    // A retryable error shows the popup with its button bound to the submit
                    // command and lastRequest as its parameter; otherwise the popup shows the
                    // plain error with the button disabled.
                    if (e.ShouldRetry)
                    {
                        IsRetryVisible = true;
                        RetryEnabled = true;
                        RetryMessage = Messages.ParentsEveningRequestRetryError;
                        RetryPopupCommand = SubmitParentsEveningRequest;
                        RetryPopupCommandParameter = lastRequest;
                    }
                    else
                    {
                        IsRetryVisible = true;
                        RetryEnabled = false;
                        RetryMessage = Messages.ParentsEveningRequestError;
                    }
                    break;
            }
        }

        /// <summary>
        /// Unexpected exceptions are reported to App Center Crashes and then shown as the
        /// non-retryable error.
        /// </summary>
        private void HandleCallExceptionSubmittingRequest(Exception e)
        {
            Crashes.TrackError(e);
            
            HandleGenericFailureSubmittingRequest();
        }

        /// <summary>
        /// Shared by the exception handler and result 2; the popup is shown with no retry
        /// available.
        /// </summary>
        private void HandleGenericFailureSubmittingRequest()
        {
            IsRetryVisible = true;
            RetryEnabled = false;
            RetryMessage = Messages.ParentsEveningRequestError;
        }

        /// <summary>
        /// Handles HTTP errors from the notes fetch; Forbidden leaves the page just as it does for
        /// a submit.
        /// </summary>
        private void HandleHttpCallFailureLoadingNotes(HttpCodeException e)
        {
            switch (e.StatusCode)
            {
                case HttpStatusCode.Forbidden:
                    MessagingCenter.Send(this, AppConstants.PARENTS_EVENING_REQUEST_COMPLETED);
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await ReturnToMeetingGrid();
                    });
                    break;
                default:
                    // Notes errors use the tap-to-refresh view rather than the retry popup, which
                    // is hidden. The retryable case binds a tap to a fresh
                    // LoadParentsEveningNotesAsync, which clears TapToRefreshAvailable again when
                    // it starts.
                    if (e.ShouldRetry)
                    {
                        IsRetryVisible = false;
                        RetryEnabled = true;
                        TapToRefreshAvailable = true;
                        TapToRefreshViewMessage = Messages.ParentsEveningNotesLoadRetryError;
                        TapToRefreshViewCommand = new Command(async () => await LoadParentsEveningNotesAsync());
                    }
                    else
                    {
                        HandleGenericFailureLoadingNotes();
                    }
                    break;
            }
        }

        private void HandleCallExceptionLoadingNotes(Exception e)
        {
            Crashes.TrackError(e);

            HandleGenericFailureLoadingNotes();
        }

        /// <summary>
        /// Shows the tap-to-refresh view with an error message but sets no command, and also
        /// disables the retry popup.
        /// </summary>
        private void HandleGenericFailureLoadingNotes()
        {
            IsRetryVisible = false;
            RetryEnabled = false;
            TapToRefreshAvailable = true;
            TapToRefreshViewMessage = Messages.ParentsEveningNotesLoadError;
        }

        /// <summary>
        /// Used by both the notes fetch and the submit paths when there is no connection.
        /// </summary>
        private void HandleFailedConnectivity()
        {
            IsFailedConnectionPopUpVisible = true;
        }

        /// <summary>
        /// Each bindable property below stores its value and raises PropertyChanged on every set,
        /// even when the value has not changed.
        /// </summary>
        public string SubTitle
        {
            get => _subTitle;
            set
            {
                _subTitle = value;
                OnPropertyChanged(nameof(SubTitle));
            }
        }

        public string ConflictWarning
        {
            get => _conflictWarning;
            set
            {
                _conflictWarning = value;
                OnPropertyChanged(nameof(ConflictWarning));
            }
        }

        public string ExtendedMeetingWarning
        {
            get => _extendedMeetingWarning;
            set
            {
                _extendedMeetingWarning = value;
                OnPropertyChanged(nameof(ExtendedMeetingWarning));
            }
        }

        public string MoveWarning
        {
            get => _moveWarning;
            set
            {
                _moveWarning = value;
                OnPropertyChanged(nameof(MoveWarning));
            }
        }

        public string AppointmentText
        {
            get => _appointmentText;
            set
            {
                _appointmentText = value;
                OnPropertyChanged(nameof(AppointmentText));
            }
        }

        public string TeacherNoteLabel
        {
            get => _teacherNoteLabel;
            set
            {
                _teacherNoteLabel = value;
                OnPropertyChanged(nameof(TeacherNoteLabel));
            }
        }

        public string TeacherNote
        {
            get => _teacherNote;
            set
            {
                _teacherNote = value;
                OnPropertyChanged(nameof(TeacherNote));
            }
        }

        public bool AllowParentNote
        {
            get => _allowParentNote;
            set
            {
                _allowParentNote = value;
                OnPropertyChanged(nameof(AllowParentNote));
            }
        }

        public bool HasBooking
        {
            get => _hasBooking;
            set
            {
                _hasBooking = value;
                OnPropertyChanged(nameof(HasBooking));
            }
        }

        public string ParentNote
        {
            get => _parentNote;
            set
            {
                _parentNote = value;
                OnPropertyChanged(nameof(ParentNote));
            }
        }

        public string ParentsEveningRequestButtonText
        {
            get => _parentsEveningRequestButtonText;
            set
            {
                _parentsEveningRequestButtonText = value;
                OnPropertyChanged(nameof(ParentsEveningRequestButtonText));
            }
        }

        /// <summary>
        /// Assumes MainPage is a RootMasterDetailPage whose Detail is a BaseNavigationPage; any
        /// other layout throws an InvalidCastException. The pop stops at the first
        /// ParentsEveningMeetingGridPage in the stack.
        /// </summary>
        private async Task ReturnToMeetingGrid()
        {
            await ((BaseNavigationPage) ((RootMasterDetailPage) Application.Current.MainPage).Detail).PopToFirstPageOfType(typeof(ParentsEveningMeetingGridPage));
        }
    }
}
