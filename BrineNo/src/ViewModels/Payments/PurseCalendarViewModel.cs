/*
 * Drives a month calendar of sessions for one purse and account. It loads the month from
 * PurseCalendarService, exposes the days and week rows for binding, and lets the user step between
 * months, open attachments, order a session on a separate choice page, and paste one week's
 * session codes onto another week. The month and year of SelectedDate decide what
 * LoadCalendarAsync fetches, and IsBusy blocks overlapping loads unless a reload is forced. The
 * copied week is kept both here and in GlobalResources, keyed by site and purse, so a new view
 * model for the same pair starts with it. Results from the choice page arrive through
 * MessagingCenter subscriptions, which Cleanup removes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using BrineNo.Exceptions;
using BrineNo.Models.Payments.Calendar;
using BrineNo.Models.User;
using BrineNo.Resources;
using BrineNo.RestService;
using BrineNo.Utility;
using BrineNo.ViewModels.Base;
using BrineNo.ViewModels.Calendar;
using BrineNo.Views.Base;
using BrineNo.Views.Home;
using BrineNo.Views.Payments;
using Microsoft.AppCenter.Crashes;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Messages = BrineNo.Resources.Messages.Messages;
using System.Windows.Input;
using BrineNo.ViewModels.Payments;

namespace BrineNo.ViewModels.Payments
{
    public class PurseCalendarViewModel : BaseViewModel
    {
        /// <summary>
        /// Together with siteId, purseId keys the copied week in GlobalResources and is sent with
        /// every calendar and paste request.
        /// </summary>
        private int purseId;
        private string purseName;

        private int accountId;
        private string accountName;

        private int siteCustomerId;
        private int siteId;

        private bool orderingEnabled;
        private bool hasAttachments;

        private DateTime selectedDate;

        private ObservableCollection<PurseCalendarDaySummary> days;
        private ObservableCollection<PurseCalendarWeekRow> weeks;
        /// <summary>
        /// Holds a deep clone of the week chosen as the paste source, so later edits to the
        /// displayed rows do not change what gets pasted.
        /// </summary>
        private PurseCalendarWeekRow copiedWeek;
        private bool copiedWeekExpanded;

        /// <summary>
        /// The legend view is hidden while a month loads and is filled from the calendar's key once
        /// data arrives.
        /// </summary>
        public PurseCalendarKeyView KeyView { get; set; }

        /// <summary>
        /// Each read of this property builds a new Command, and it starts a normal, non-forced
        /// load.
        /// </summary>
        public ICommand RefreshCalendarCommand
        {
            get
            {
                return new Command(async () => await LoadCalendarAsync());
            }
        }

        public ICommand NextMonthCommand
        {
            get
            {
                return new Command(async () => await NextMonthAsync());
            }
        }

        public ICommand PrevMonthCommand
        {
            get
            {
                return new Command(async () => await PrevMonthAsync());
            }
        }

        public ICommand OpenAttachmentsCommand
        {
            get
            {
                return new Command(async () => await OpenAttachmentsAsync());
            }
        }

        public ICommand OrderSessionCommand { get; protected set; }
        public ICommand CopyPasteWeekCommand { get; protected set; }
        public ICommand ClearCopiedWeek { get; protected set; }
        public ICommand ToggleCopiedWeekExpanded { get; protected set; }

        public bool OrderingEnabled
        {
            get { return orderingEnabled; }
            set
            {
                orderingEnabled = value;
                OnPropertyChanged("OrderingEnabled");
            }
        }

        public bool HasAttachments
        {
            get { return hasAttachments; }
            set
            {
                hasAttachments = value;
                OnPropertyChanged("HasAttachments");
            }
        }

        public DateTime SelectedDate
        {
            get { return selectedDate; }
            set
            {
                selectedDate = value;
                OnPropertyChanged("SelectedDate");
            }
        }

        public ObservableCollection<PurseCalendarDaySummary> Days
        {
            get { return days; }
            set
            {
                days = value;
                OnPropertyChanged("Days");
            }
        }

        public ObservableCollection<PurseCalendarWeekRow> Weeks
        {
            get { return weeks; }
            set
            {
                weeks = value;
                OnPropertyChanged("Weeks");
            }
        }

        /// <summary>
        /// The setter stores one clone locally and a second clone in GlobalResources. It then
        /// rebinds Weeks, so it needs siteId, purseId and Weeks to be set already; new
        /// ObservableCollection over a null Weeks would throw.
        /// </summary>
        public PurseCalendarWeekRow CopiedWeek
        {
            get { return copiedWeek; }
            set
            {
                copiedWeek = Utils.DeepClone(value);
                OnPropertyChanged("CopiedWeek");

                //insert into global resources
                GlobalResources.Instance.SetCopiedPurseCalendarWeek(siteId, purseId, Utils.DeepClone(value));

                //done this as a trick to get the ui to refresh - the copy button changes its appearance for all weeks
                Weeks = new ObservableCollection<PurseCalendarWeekRow>(Weeks);
            }
        }

        public bool CopiedWeekExpanded
        {
            get { return copiedWeekExpanded; }
            set
            {
                copiedWeekExpanded = value;
                OnPropertyChanged("CopiedWeekExpanded");
            }
        }

        //flag to stop spamming the copy paste when in progress
        public bool ProcessingBatchRequest
        {
            get { return processingBatchRequest; }
            set
            {
                processingBatchRequest = value;
                OnPropertyChanged("ProcessingBatchRequest");
            }
        }

        public string AccountName
        {
            get { return accountName; }
            set
            {
                accountName = value;
                OnPropertyChanged("AccountName");
            }
        }

        public string PurseName
        {
            get { return purseName; }
            set
            {
                purseName = value;
                OnPropertyChanged("PurseName");
            }
        }

        /// <summary>
        /// The scroll view is kept so the vertical offset in scrollY can be restored after rows are
        /// rebuilt, which would otherwise jump the list back to the top.
        /// </summary>
        private ScrollView scrollView;
        private double scrollY;

        private bool processingBatchRequest;

        /// <summary>
        /// The order matters here: the ids and Weeks are assigned before CopiedWeek, because the
        /// CopiedWeek setter reads them.
        /// </summary>
        public PurseCalendarViewModel(int siteId, int purseId, string purseName, int accountId, string accountName, int siteCustomerId, PurseCalendarKeyView keyView, ScrollView scrollView)
        {
            this.purseId = purseId;
            this.purseName = purseName;

            this.accountId = accountId;
            this.accountName = accountName;

            this.siteCustomerId = siteCustomerId;
            this.siteId = siteId;

            SelectedDate = DateTime.Now;

            Days = new ObservableCollection<PurseCalendarDaySummary>();
            Weeks = new ObservableCollection<PurseCalendarWeekRow>();

            KeyView = keyView;
            this.scrollView = scrollView;

            // Reading the stored week and assigning it back through the setter writes a fresh
            // clone into GlobalResources again.
            CopiedWeek = GlobalResources.Instance.GetCopiedPurseCalendarWeek(siteId, purseId);
            CopiedWeekExpanded = false;

            // A null parameter or a running load makes CanExecute false.
            OrderSessionCommand = new Command(async request => await OrderSessionAsync((PurseCalendarSessionRequest)request), request => !IsBusy && request != null);
            CopyPasteWeekCommand = new Command(async weekRow => await CopyPasteWeek((PurseCalendarWeekRow)weekRow));
            ClearCopiedWeek = new Command(() => DoClearCopiedWeek());
            ToggleCopiedWeekExpanded = new Command(() => CopiedWeekExpanded = !CopiedWeekExpanded);

            // When a session is ordered or cancelled, the choice page sends the updated request
            // here, and the single cell is patched without a reload.
            MessagingCenter.Subscribe<PurseCalendarSessionChoiceViewModel, PurseCalendarSessionRequest>(this, AppConstants.CALENDAR_CHOICE_SUCCEEDED, (PurseCalendarSessionChoiceViewModel sender, PurseCalendarSessionRequest sessionRequest) =>
            {
                processCalendarUpdate(sessionRequest);

            });

            // A conflict or forbidden result means local data may be stale, so a forced reload
            // runs even if IsBusy is set and keeps the current scroll offset.
            MessagingCenter.Subscribe<PurseCalendarSessionChoiceViewModel>(this, AppConstants.CALENDAR_CHOICE_CONFLICT, async (PurseCalendarSessionChoiceViewModel sender) =>
            {
                await LoadCalendarAsync(forceRefresh: true, retainScrollPosition: true);
            });

            MessagingCenter.Subscribe<PurseCalendarSessionChoiceViewModel>(this, AppConstants.CALENDAR_CHOICE_FORBIDDEN, async (PurseCalendarSessionChoiceViewModel sender) =>
            {
                await LoadCalendarAsync(forceRefresh: true, retainScrollPosition: true);
            });
        }

        protected override void Initialize()
        {
            base.Initialize();

            // The first load runs on a worker thread, which is why UI property changes inside
            // LoadCalendarAsync are marshalled with BeginInvokeOnMainThread.
            Task.Run(async () => await LoadCalendarAsync());
        }

        /// <summary>
        /// forceRefresh skips the IsBusy guard. retainScrollPosition restores the last saved
        /// scrollY instead of leaving the view where the rebuild puts it.
        /// </summary>
        private async Task LoadCalendarAsync(bool forceRefresh = false, bool retainScrollPosition = false)
        {
            if (IsBusy && !forceRefresh)
            {
                return;
            }
            TapToRefreshAvailable = false;
            IsBusy = true;

            Device.BeginInvokeOnMainThread(() =>
            {
                KeyView.IsVisible = false;
                KeyView.IsShowing = false;
            });

            KeyView.Initialize();

            // If the request fails, one of the handler functions below sets the tap-to-refresh
            // state. The month then stays as it was, because nothing below runs when calendar is
            // null.
            PurseCalendar calendar = await SafeHttpSender.SafeCallHttpFunction(
                doHttpRequestAction: async () => { return await PurseCalendarService.GetCalendarAsync(siteId, purseId, accountId, siteCustomerId, SelectedDate.Month, SelectedDate.Year); },
                handlerFn: HandleHttpCallFailure,
                exceptionFn: HandleCallException,
                failedConnectionFn: HandleFailedConnectivity,
                finallyFn: () => { return; });

            if (calendar != null)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    OrderingEnabled = calendar.OrderingEnabled;
                    HasAttachments = calendar.HasAttachments;
                    // Days is replaced before the loop because SetFullWeek receives the new Days
                    // collection for each row.
                    Days = new ObservableCollection<PurseCalendarDaySummary>(calendar.Days);
                    foreach (PurseCalendarWeekRow row in calendar.Rows)
                    {
                        row.SetFullWeek(Days);
                    }
                    Weeks = new ObservableCollection<PurseCalendarWeekRow>(calendar.Rows);
                    KeyView.IsVisible = true;
                    KeyView.SetKey(calendar.Key);

                    if (retainScrollPosition)
                    {
                        // scrollY comes from the last paste or order action. Before either has
                        // happened it is zero, which scrolls to the top.
                        scrollView.ScrollToAsync(scrollView.ScrollX, scrollY, false);
                    }

                });
            }

            IsBusy = false;
        }

        /// <summary>
        /// A Forbidden status shows the unavailable message instead of the load warning. A retry
        /// command is offered only when the exception says a retry makes sense; otherwise the
        /// command is cleared.
        /// </summary>
        private void HandleHttpCallFailure(HttpCodeException e)
        {
            RetryEnabled = e.ShouldRetry;
            TapToRefreshAvailable = true;
            TapToRefreshViewMessage = e.StatusCode == HttpStatusCode.Forbidden ? Messages.PurseCalendarPageFunctionalityUnavailable : Messages.PurseCalendarPageLoadWarning;
            TapToRefreshViewCommand = e.ShouldRetry ? new Command(async () => await LoadCalendarAsync()) : null;
        }

        /// <summary>
        /// TapToRefreshViewCommand is left unchanged here, so whatever command was set before stays
        /// in place.
        /// </summary>
        private void HandleCallException(Exception e)
        {
            Crashes.TrackError(e);
            TapToRefreshViewMessage = Messages.GenericError;
            TapToRefreshAvailable = true;
            RetryEnabled = false;
        }

        /// <summary>
        /// A connection failure always offers a retry that reloads the same month.
        /// </summary>
        private void HandleFailedConnectivity()
        {
            IsFailedConnectionPopUpVisible = true;
            TapToRefreshAvailable = true;
            TapToRefreshViewMessage = Messages.PurseCalendarPageLoadConnectionWarning;
            TapToRefreshViewCommand = new Command(async () => await LoadCalendarAsync());
        }

        private async Task NextMonthAsync()
        {
            if (IsBusy)
            {
                return;
            }

            // No upper bound applies, so stepping forward is limited only by what the service
            // returns.
            SelectedDate = SelectedDate.AddMonths(1);

            await LoadCalendarAsync();
        }

        private async Task PrevMonthAsync()
        {

            if (IsBusy)
            {
                return;
            }

            // Stepping back is blocked once the new date would fall before the date seven years
            // ago. The day of SelectedDate is kept by AddMonths unless a shorter month clamps it.
            // With no clamping, 84 steps back land exactly on the limit and are allowed, and the
            // 85th shows the alert instead.
            var firstPossibleMonth = DateTime.Now.AddYears(-7);
            var newSelectedDate = SelectedDate.AddMonths(-1);
            if (newSelectedDate.Date < firstPossibleMonth.Date)
            {
                await Application.Current.MainPage.DisplayAlert(Messages.PurseDetailCalendar, Messages.PurseCalendarPageGdprWarning, Messages.MiscOk);
            }
            else
            {
                SelectedDate = newSelectedDate;
                await LoadCalendarAsync();
            }
        }

        private async Task OpenAttachmentsAsync()
        {
            PurseCalendarDinnersAttachmentsListViewModel viewModel = new PurseCalendarDinnersAttachmentsListViewModel(siteId, purseId, purseName, SelectedDate.Year, SelectedDate.Month);

            // MainPage must be a RootMasterDetailPage, or the cast throws InvalidCastException.
            await ((RootMasterDetailPage)Xamarin.Forms.Application.Current.MainPage).Detail.Navigation.PushAsync(new AttachmentsListPage(viewModel));
        }

        /** @summary Processes Copy Paste Requests - due to the server not allowing concurrent sessions
         *  this method must process requests synchronously */
        private async Task CopyPasteWeek(PurseCalendarWeekRow weekRow)
        {
            // The first tap on a week copies it. Every later tap, while a copy exists, pastes the
            // copy onto the tapped week.
            if (CopiedWeek == null)
            {
                CopiedWeek = weekRow;
            }
            else
            {

                ProcessingBatchRequest = true;
                IsFailedConnectionPopUpVisible = false;

                // The offset is saved before the rows are rebuilt, so it can be restored
                // afterwards.
                scrollY = scrollView.ScrollY;
                List<SessionCodeRequest> sessionBatchRequests = new List<SessionCodeRequest>();

                //format a checking list to see who gets the codes pasted in

                for (int i = 0; i < CopiedWeek.SessionRows.Count; i++)
                {
                    // The copied week's row and day counts drive the loop, and the same indexes
                    // address the target week. Only target days that are enabled and have a day
                    // number in this month produce a request. For example, day index 2 with
                    // DaysOfTheMonth 14 gives a SessionDate of the fourteenth of the selected
                    // month.
                    for (int j = 0; j < CopiedWeek.SessionRows[i].SessionData.Count; j++)
                    {
                        if (weekRow.DaysEnabled[j])
                        {
                            if (weekRow.DaysOfTheMonth[j] != null)
                            {
                                sessionBatchRequests.Add(new SessionCodeRequest
                                {
                                    OldSessionCode = weekRow.SessionRows[i].SessionData[j]?.Code,
                                    SessionId = weekRow.SessionRows[i].SessionId,
                                    PurseId = purseId,
                                    SessionDate = new DateTime(SelectedDate.Year, SelectedDate.Month, (int)weekRow.DaysOfTheMonth[j]),
                                    SessionCode = CopiedWeek.SessionRows[i].SessionData[j]?.Code

                                });
                            }
                        }
                    }
                }

                // The index is taken before the await, so a refresh during the request can be
                // detected below by comparing rows.
                int weekIndex = Weeks.IndexOf(weekRow);

                string errorMessage = null;
                if (sessionBatchRequests.Count > 0)
                {
                    WrappedResponse<List<PurseCalendarSessionData>> response = await SafeHttpSender.SafeCallHttpFunction(
                        doHttpRequestAction: async () => { return await PurseCalendarService.SubmitBatchSessionCodeRequestAsync(siteId, accountId, sessionBatchRequests); },
                        handlerFn: (HttpCodeException httpCodeException) => { errorMessage = Messages.PurseCalendarPasteError; },
                        exceptionFn: (Exception exception) => { Crashes.TrackError(exception); },
                        failedConnectionFn: () => { IsFailedConnectionPopUpVisible = true; },
                        finallyFn: () => { return; });

                    if (response != null)
                    {
                        int index = 0;
                        // This walks the target week with the same filters as the request loop, so
                        // the response list must hold one entry per request, in request order, for
                        // response.Data[index] to land on the right cell.
                        for (int k = 0; k < weekRow.SessionRows.Count; k++)
                        {
                            for (int p = 0; p < weekRow.SessionRows[k].SessionData.Count; p++)
                            {
                                if (weekRow.DaysEnabled[p])
                                {
                                    if (weekRow.DaysOfTheMonth[p] != null)
                                    {
                                        weekRow.SessionRows[k].SessionData[p] = response.Data[index];
                                        index++;
                                    }
                                }
                            }
                        }

                        if(response.ErrorMessage != null)
                        {
                            // The server's error text is used as a resource key.
                            // ResourceManager.GetString returns null for an unknown key, and then
                            // no alert is shown.
                            errorMessage = Messages.ResourceManager.GetString(response.ErrorMessage);
                        }

                    }
                }

                ProcessingBatchRequest = false;
                // Removing and reinserting the same row makes the collection raise change events
                // for that row. Building a new collection afterwards also rebinds every week. A
                // refresh or month change during the request has replaced the rows, so then there
                // is no row to redraw.
                if (weekIndex < Weeks.Count && Weeks[weekIndex] == weekRow)
                {
                    Weeks.RemoveAt(weekIndex); //CollectionViewItemView Value of 0 caused by having equal values in an observable collection - very funny issue having to do something like this
                    Weeks.Insert(weekIndex, weekRow);
                }
                //do this to refresh the weeks as we delete all again
                Weeks = new ObservableCollection<PurseCalendarWeekRow>(Weeks);

                // Restoring the scroll offset happens after the rebind, so the user stays at the
                // pasted week.
                await scrollView.ScrollToAsync(scrollView.ScrollX, scrollY, false);

                if(errorMessage != null)
                {
                    await Application.Current.MainPage.DisplayAlert("", errorMessage, Messages.AlertOK);
                }
            }
        }

        private void DoClearCopiedWeek()
        {
            // Clearing runs on the main thread because the CopiedWeek setter rebinds Weeks.
            Device.BeginInvokeOnMainThread(() =>
            {
                CopiedWeek = null;
                CopiedWeekExpanded = false;
            });
        }

        private async Task OrderSessionAsync(PurseCalendarSessionRequest request)
        {
            if (request != null)
            {
                // IsBusy is set while the choice page is pushed. PushAsync completes once the page
                // is shown, not when it closes, so IsBusy clears straight afterwards.
                IsBusy = true;
                scrollY = scrollView.ScrollY;
                await ((RootMasterDetailPage)Xamarin.Forms.Application.Current.MainPage).Detail.Navigation.PushAsync(new PurseCalendarSessionChoicePage(siteId, siteCustomerId, accountId, selectedDate.Month, selectedDate.Year, purseId, purseName, request));
                IsBusy = false;
            }
        }

        //because due to complicated mess of bindings, when we order (or cancel) a session from the "choice" page, it will not update the underlying sessions list
        //passed a specific session request, alter ui directly (this is a little hacky but solves a huge binding chain)
        //must be on ui thread!
        private void processCalendarUpdate(PurseCalendarSessionRequest sessionRequest)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // Each row is searched for the requested day number. Within a matching row, only
                // the first session row with the same SessionId gets the new data at that day
                // index.
                foreach (PurseCalendarWeekRow row in Weeks)
                {
                    for (int i = 0; i < row.DaysOfTheMonth.Count; i++)
                    {
                        if (row.DaysOfTheMonth[i] == sessionRequest.DayOfMonth)
                        {
                            foreach (PurseCalendarSessionRow sessionRow in row.SessionRows)
                            {
                                if (sessionRow.SessionId == sessionRequest.SessionId)
                                {
                                    sessionRow.SessionData[i] = sessionRequest.SessionData;
                                    break;
                                }
                            }
                            // SetFullWeek runs again with Days so the row's derived state reflects
                            // the patched cell.
                            row.SetFullWeek(Days);


                            break;
                        }
                    }
                }
                // A new collection forces every week to rebind, and the saved offset from
                // OrderSessionAsync is then restored.
                Weeks = new ObservableCollection<PurseCalendarWeekRow>(Weeks);

                scrollView.ScrollToAsync(scrollView.ScrollX, scrollY, false);
            });
        }

        public override void Cleanup()
        {
            base.Cleanup();

            // These remove the three subscriptions made in the constructor, so choice-page
            // messages no longer reach this instance.
            MessagingCenter.Unsubscribe<PurseCalendarSessionChoiceViewModel, PurseCalendarSessionRequest>(this, AppConstants.CALENDAR_CHOICE_SUCCEEDED);
            MessagingCenter.Unsubscribe<PurseCalendarSessionChoiceViewModel>(this, AppConstants.CALENDAR_CHOICE_CONFLICT);
            MessagingCenter.Unsubscribe<PurseCalendarSessionChoiceViewModel>(this, AppConstants.CALENDAR_CHOICE_FORBIDDEN);
        }
    }
}
