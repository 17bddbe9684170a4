/*
 * Keeps a paged list of alerts, optionally limited to one message status, and shares that list
 * with a carousel of alert detail pages. Initialize fetches alerts newer than the highest id
 * already held. LoadNewerAlerts keeps requesting pages until it gets a short one, and
 * LoadOlderAlerts requests pages below the lowest id until it gets an empty one. Every load is
 * guarded by IsBusy and applies its results on the main thread, adding a detail page for each new
 * alert once the carousel exists. Delete and read-state messages from the carousel update matching
 * alerts by message id, and failures switch the view to either a tap-to-refresh panel or a retry
 * popup.
 */
using BrineNo.Exceptions;
using BrineNo.Interfaces;
using BrineNo.Models;
using static BrineNo.Models.Alert;
using BrineNo.Resources;
using Messages = BrineNo.Resources.Messages;
using BrineNo.ViewModels.Base;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.AppCenter.Crashes;
using BrineNo.RestService;
using BrineNo.Views.Alerts;
using BrineNo.Views.Home;
using Xamarin.Forms;

namespace BrineNo.ViewModels.Alerts
{
    public class AlertListViewModel : BaseViewModel, IHandleRequestFailure, IRefreshable
    {
        /// <summary>
        /// Null means no status filter. The value is passed to every alert request as an int? and
        /// is used to prune the list after a newer-alerts load.
        /// </summary>
        private readonly AlertMessageStatus? _alertStatus;
        /// <summary>
        /// Built on the first DoOpenAlertDetails call around the same Alerts collection, then kept
        /// so that later loads can add pages to it.
        /// </summary>
        private AlertCarouselPage _alertCarouselPage;
        private ObservableCollection<Alert> _alerts;

        /// <summary>
        /// Only set from the result of an older-alerts request: a page with no alerts sets it to
        /// false, and further older loads are then skipped.
        /// </summary>
        private bool CanLoadMoreAlerts { get; set; } = true;

        public AlertListViewModel(AlertMessageStatus? alertStatus)
        {
            _alertStatus = alertStatus;
            RetryMessage = Messages.Messages.AlertListPageRetryMessage;
            // Only the NEW status gets the unread-only title; null or any other status gets the
            // unfiltered title.
            PageTitle = _alertStatus == AlertMessageStatus.NEW ? Messages.Messages.UnreadOnlyAlertListPageTitle : Messages.Messages.UnfilteredAlertListPageTitle;
            Alerts = new ObservableCollection<Alert>();
            // Only this command checks IsBusy before it can run. The other paths check IsBusy
            // inside their methods.
            LoadOlderAlerts = new Command(async () => await DoLoadOlderAlertsAsync(), () => !IsBusy);
            // This command has no CanExecute, so overlapping calls are dropped by the IsBusy check
            // at the start of DoLoadNewerAlertsAsync.
            LoadNewerAlerts = new Command(async () => await DoLoadNewerAlertsAsync());
            OpenAlertDetails = new Command((alert) => DoOpenAlertDetails((Alert)alert));
            // This starting command is enabled by RetryEnabled; the failure handlers replace it
            // with a command that retries whichever load failed.
            TapToRefreshViewCommand = new Command(async () => await DoLoadNewerAlertsAsync(), () => RetryEnabled);

            // Respond to "alert changed" events from the alert carousel.
            MessagingCenter.Subscribe<AlertCarouselViewModel, Alert>(this, AppConstants.MESSAGE_MARKED_DELETED, (sender, alert) => processAlertDeletion(alert));
            // Each subscription is keyed on this instance, so Cleanup must remove all three, or
            // the carousel's messages keep reaching a discarded list.
            MessagingCenter.Subscribe<AlertCarouselViewModel, Alert>(this, AppConstants.MESSAGE_MARKED_READ, (sender, alert) => processAlertMarkedRead(alert));
            MessagingCenter.Subscribe<AlertCarouselViewModel, Alert>(this, AppConstants.MESSAGE_MARKED_UNREAD, (sender, alert) => processAlertMarkedUnread(alert));
        }

        /// <summary>
        /// Does a linear scan by message id rather than by reference and returns -1 when no alert
        /// matches, so messages about alerts not in this list are ignored.
        /// </summary>
        private int IndexOfAlertByMessageId(int messageId)
        {
            for (var i = 0; i < Alerts.Count; i++)
            {
                if (Alerts[i].AlertMessageID == messageId)
                {
                    return i;
                }
            }

            return -1;
        }

        private void processAlertDeletion(Alert alert)
        {
            if (IndexOfAlertByMessageId(alert.AlertMessageID) != -1)
            {
                Alerts.RemoveAt(IndexOfAlertByMessageId(alert.AlertMessageID));
                // Recounting after the removal means that deleting the last alert switches the
                // view to the no-alerts panel.
                ProcessAlertQuantity(Alerts.Count);

                OnPropertyChanged(nameof(Alerts));
            }
        }

        private void processAlertMarkedRead(Alert alert)
        {
            if (IndexOfAlertByMessageId(alert.AlertMessageID) != -1)
            {
                // In an unread-only list, an alert marked read stays visible with IGNORED status
                // until the next newer-alerts load prunes it.
                Alerts[IndexOfAlertByMessageId(alert.AlertMessageID)].MessageStatus = AlertMessageStatus.IGNORED;
                OnPropertyChanged(nameof(Alerts));
            }
        }

        private void processAlertMarkedUnread(Alert alert)
        {
            if (IndexOfAlertByMessageId(alert.AlertMessageID) != -1)
            {
                Alerts[IndexOfAlertByMessageId(alert.AlertMessageID)].MessageStatus = AlertMessageStatus.NEW;
                OnPropertyChanged(nameof(Alerts));
            }
        }



        /// <summary>
        /// The first load starts on a thread-pool task without being awaited; the add methods move
        /// the collection changes back to the main thread.
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();
            Task.Run(async () => await DoLoadAlertsAsync());
        }

        public ObservableCollection<Alert> Alerts
        {
            get => _alerts;
            set
            {
                _alerts = value;
                OnPropertyChanged(nameof(Alerts));
            }
        }

        public ICommand LoadOlderAlerts { get; protected set; }
        public ICommand LoadNewerAlerts { get; protected set; }
        public ICommand OpenAlertDetails { get; protected set; }


        /// <summary>
        /// An empty list shows the tap-to-refresh panel with the no-alerts message and enables
        /// retry. Otherwise the panel is hidden, and RetryEnabled is left unchanged.
        /// </summary>
        private void ProcessAlertQuantity(int alertQuantity)
        {
            if (alertQuantity <= 0)
            {
                this.RetryEnabled = true;
                this.TapToRefreshAvailable = true;
                this.TapToRefreshViewMessage = Messages.Messages.AlertsListPageNoAlertsAvailable;
            }
            else
            {
                this.TapToRefreshAvailable = false;
            }
        }

        /// <summary>
        /// Makes a single request for alerts newer than the highest id held and puts them at the
        /// top of the list; unlike DoLoadNewerAlertsAsync it does not follow up on full pages.
        /// </summary>
        async Task DoLoadAlertsAsync()
        {
            if (!IsBusy)
            {
                IsBusy = true;
                IsRetryVisible = false;

                try
                {
                    if (GlobalResources.Instance.IsConnected)
                    {
                        // An empty list sends 0 as the starting id; with ids 10 and 12 held,
                        // alerts newer than 12 are requested.
                        int maxMessageID = this.Alerts.Count == 0 ? 0 : this.Alerts.Max(a => a.AlertMessageID);
                        IList<Alert> alerts = await AlertService
                            .GetNewestAlertsAsync(maxMessageID, (int?)_alertStatus);
                        await AddAlertsToTheStartOfTheList(alerts);
                    }
                    else
                    {
                        IsFailedConnectionPopUpVisible = true;
                    }
                    // Also runs when offline, so an empty list still gets the no-alerts panel
                    // behind the connection popup.
                    ProcessAlertQuantity(Alerts.Count);
                }
                catch (HttpCodeException e)
                {
                    HandleRequestFailure(e, async () => await DoLoadAlertsAsync());
                }
                catch (Exception error)
                {
                    // Any other exception is reported to App Center and handled as a failure that
                    // cannot be retried.
                    Crashes.TrackError(error, null, Array.Empty<ErrorAttachmentLog>());

                    HandleFailureNoRetry(async () => await DoLoadAlertsAsync());
                }
                finally
                {
                    // Clearing IsBusy in finally keeps a failed request from blocking every later
                    // load.
                    IsBusy = false;
                }
            }
        }

        async Task DoLoadOlderAlertsAsync()
        {
            // The connection check comes before the busy check, so the offline popup appears even
            // while another load is running.
            if (!GlobalResources.Instance.IsConnected)
            {
                IsFailedConnectionPopUpVisible = true;
            }
            else if (CanLoadMoreAlerts && !IsBusy)
            {
                IsBusy = true;
                IsRetryVisible = false;

                try
                {
                    // Alerts older than the lowest id held are requested; an empty list sends 0.
                    int minMessageID = this.Alerts.Count == 0 ? 0 : this.Alerts.Min(a => a.AlertMessageID);
                    IList<Alert> alerts = await AlertService
                        .GetOlderAlertsAsync(minMessageID, (int?)_alertStatus);
                    // Set before adding the alerts: an empty page turns off further older loads,
                    // including those started from the carousel.
                    CanLoadMoreAlerts = alerts.Count != 0;
                    await AddAlertsToEndOfList(alerts);
                }
                catch (HttpCodeException e)
                {
                    HandleRequestFailure(e, DoLoadOlderAlertsAsync);
                }
                catch (Exception error)
                {
                    Crashes.TrackError(error, null, Array.Empty<ErrorAttachmentLog>());

                    HandleFailureNoRetry(DoLoadOlderAlertsAsync);
                }
                finally
                {
                    IsBusy = false;
                }
            }
        }

        /// <summary>
        /// This method has no try/finally of its own; RecursivelyLoadNewerAlertsAsync catches its
        /// own errors, so IsBusy is always cleared at the end.
        /// </summary>
        async Task DoLoadNewerAlertsAsync()
        {
            if (!IsBusy)
            {
                IsBusy = true;
                IsRetryVisible = false;

                if (GlobalResources.Instance.IsConnected)
                {
                    await RecursivelyLoadNewerAlertsAsync();
                }
                else
                {
                    IsFailedConnectionPopUpVisible = true;
                }

                // Remove any alerts with the wrong message status
                if (_alertStatus != null)
                {
                    // Iterating from the end means RemoveAt never shifts an index still to be
                    // visited: with statuses NEW, IGNORED, NEW, index 1 is removed and index 0 is
                    // checked next.
                    for (var i = Alerts.Count - 1; i >= 0; i--)
                    {
                        if (Alerts[i].MessageStatus != _alertStatus)
                        {
                            Alerts.RemoveAt(i);
                        }
                    }
                }


                ProcessAlertQuantity(Alerts.Count);

                IsBusy = false;
            }
        }

        #region HandleRequestFailure

        /// <summary>
        /// Retryable HTTP failures wire retryFunction into the tap-to-refresh panel when nothing is
        /// listed, or into an enabled retry popup when alerts are already shown; other failures
        /// fall through to the no-retry handling.
        /// </summary>
        public void HandleRequestFailure(HttpCodeException e, Func<Task> retryFunction)
        {
            if (e.ShouldRetry)
            {
                if (this.Alerts.Count == 0)
                {
                    // If we don't have any alerts shown, then show the retry image.
                    this.TapToRefreshAvailable = true;
                    this.TapToRefreshViewMessage = Messages.Messages.AlertListPageFailure;
                    this.TapToRefreshViewCommand = new Command(async () => await retryFunction());
                }
                else
                {
                    // If we do have alerts shown, then show the retry popup
                    this.IsRetryVisible = true;
                    this.RetryEnabled = true;
                    this.RetryMessage = Messages.Messages.AlertListPageFailure;
                    this.RetryPopupCommand = new Command(async () => await retryFunction());
                }
            }
            else
            {
                HandleFailureNoRetry(retryFunction);
            }
        }

        /// <summary>
        /// With an empty list, the tap-to-refresh panel still gets a command that calls
        /// retryFunction; with alerts shown, the popup appears with retry disabled and its command
        /// is left as it was.
        /// </summary>
        private void HandleFailureNoRetry(Func<Task> retryFunction)
        {
            if (this.Alerts.Count == 0)
            {
                // If we don't have any alerts shown, then show the retry image.
                this.TapToRefreshAvailable = true;
                this.TapToRefreshViewMessage = Messages.Messages.AlertListPageRetryMessage;
                this.TapToRefreshViewCommand = new Command(async () => await retryFunction());
                this.IsRetryVisible = false;
            }
            else
            {
                // If we do have alerts shown, then show the retry popup
                this.IsRetryVisible = true;
                this.RetryEnabled = false;
                this.RetryMessage = Messages.Messages.AlertListPageRetryMessage;
            }
        }

        #endregion

        #region Add alerts to collection methods

        /// <summary>
        /// Adds each alert on the main thread and returns a task that completes only after that
        /// work has run, so callers can await the change to the collection.
        /// </summary>
        private Task AddAlertsToEndOfList(IList<Alert> alertsToAdd)
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

            Device.BeginInvokeOnMainThread(() => {
                ObservableCollection<Alert> alerts = Alerts;

                foreach (Alert alert in alertsToAdd)
                {
                    alerts.Add(alert);

                    // If the carousel has already been instantiated, add the new alert
                    if (_alertCarouselPage != null)
                    {
                        _alertCarouselPage.Children.Add(new AlertDetailsPage(alert));
                        // The carousel is told after each page is added to its Children.
                        _alertCarouselPage.HandleChildrenAdded();
                    }
                }
                // Setting the property back to the same instance raises one Alerts change for the
                // whole batch.
                Alerts = alerts; // Very important to do this all in one go!
                tcs.SetResult(true);
            });

            return tcs.Task;
        }

        /// <summary>
        /// Requests alerts newer than maxMessageID and, when a full page comes back, calls itself
        /// with that page's highest id. For example, with 20 per request, a full page whose highest
        /// id is 140 leads to a request above 140, and a page of 7 ends the chain.
        /// </summary>
        private async Task RecursivelyLoadNewerAlertsAsync(int? maxMessageID = null)
        {
            // Only the first call leaves the id null; it is then taken from the list's highest id,
            // or 0 when the list is empty.
            maxMessageID ??= this.Alerts.Count == 0 ? 0 : this.Alerts.Max(a => a.AlertMessageID);

            try
            {
                IList<Alert> alerts = await AlertService
                    .GetNewestAlertsAsync(maxMessageID.Value, (int?)_alertStatus);
                await AddAlertsToTheStartOfTheList(alerts);

                if (alerts.Count == AlertService.ALERTS_PER_REQUEST)
                {
                    await RecursivelyLoadNewerAlertsAsync(alerts.Max(a => a.AlertMessageID));
                }
            }
            catch (HttpCodeException e)
            {
                // The retry passes null, so it starts again from the highest id in the list at the
                // time of the retry, including any pages already added.
                HandleRequestFailure(e, () => RecursivelyLoadNewerAlertsAsync(null));
            }
            catch (Exception error)
            {
                Crashes.TrackError(error, null, Array.Empty<ErrorAttachmentLog>());

                HandleFailureNoRetry(() => RecursivelyLoadNewerAlertsAsync(null));
            }
        }

        /// <summary>
        /// Inserting from the last alert to the first at index 0 keeps the fetched order: for a
        /// page [a, b, c], c is inserted first, then b, then a, leaving a, b, c at the top.
        /// Matching carousel pages are inserted the same way.
        /// </summary>
        private Task AddAlertsToTheStartOfTheList(IList<Alert> alertsToAdd)
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

            Device.BeginInvokeOnMainThread(() => {
                ObservableCollection<Alert> alerts = Alerts;
                for (int i = alertsToAdd.Count - 1; i >= 0; i--)
                {
                    alerts.Insert(0, alertsToAdd[i]);

                    // If the carousel has already been instantiated, add the new alert
                    if (_alertCarouselPage != null)
                    {
                        _alertCarouselPage.Children.Insert(0, new AlertDetailsPage(alertsToAdd[i]));
                    }
                }
                Alerts = alerts; // Very important to do this all in one go!
                tcs.SetResult(true);
            });


            return tcs.Task;
        }

        #endregion

        #region Open Alert Details

        private bool CanOpenAlertDetails()
        {
            return !IsBusy;
        }

        /// <summary>
        /// Does nothing while a load is running, so the carousel is never built or opened during a
        /// collection update.
        /// </summary>
        private void DoOpenAlertDetails(Alert alert)
        {
            if (CanOpenAlertDetails())
            {
                if (_alertCarouselPage == null)
                {
                    // The carousel is given DoLoadOlderAlertsAsync so that paging past its last
                    // alert fetches older alerts into this same list.
                    _alertCarouselPage = new AlertCarouselPage(Alerts, _alertStatus)
                    {
                        LoadMoreFunction = DoLoadOlderAlertsAsync
                    };
                }

                // The shown page is selected before the push, and the push requires the
                // application's MainPage to be a RootMasterDetailPage.
                _alertCarouselPage.SelectCurrentPage(alert);
                ((RootMasterDetailPage)Application.Current.MainPage).Detail.Navigation.PushAsync(_alertCarouselPage);
            }
        }

        #endregion

        public override void Cleanup()
        {
            base.Cleanup();

            // Unregister to the message center here!
            MessagingCenter.Unsubscribe<AlertCarouselViewModel, Alert>(this, AppConstants.MESSAGE_MARKED_DELETED);
            MessagingCenter.Unsubscribe<AlertCarouselViewModel, Alert>(this, AppConstants.MESSAGE_MARKED_READ);
            MessagingCenter.Unsubscribe<AlertCarouselViewModel, Alert>(this, AppConstants.MESSAGE_MARKED_UNREAD);
        }
    }
}
