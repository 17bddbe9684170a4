/*
 * Backs the trip details screen: it loads a trip's details, lets the user toggle the trip's check
 * boxes, and adds the trip to a device calendar. Loading starts in Initialize and runs again on
 * each connectivity change until one load succeeds. A failed load switches the view to
 * tap-to-refresh. Each toggle is checked against the last server-confirmed value for that check
 * box id, sent to the server, and reverted on failure, with a retry popup that resends a copy of
 * the wanted value. Updated trips arriving through MessagingCenter replace Trip, and Cleanup
 * removes those subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.AppCenter.Crashes;

using BrineNo.Models;
using BrineNo.Models.Payments;
using BrineNo.Models.User;
using Xamarin.Essentials;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using PermissionStatus = Plugin.Permissions.Abstractions.PermissionStatus;
using Plugin.Calendars;
using Plugin.Calendars.Abstractions;
using BrineNo.RestService;
using BrineNo.Resources;
using BrineNo.Resources.Messages;
using BrineNo.Exceptions;
using Xamarin.Forms;
using System.Linq;

namespace BrineNo.ViewModels.Payments
{
    public class TripDetailsViewModel : ItemDetailsViewModel
    {
        /// <summary>
        /// True once a details load has succeeded; while it is false, every connectivity change
        /// starts another load.
        /// </summary>
        bool _doneInitialLoad;

        public bool DoneInitialLoad
        {
            get => _doneInitialLoad;
            set
            {
                _doneInitialLoad = value;
                OnPropertyChanged(nameof(DoneInitialLoad));
            }
        }

        private TripActionViewModel _tripActions;
        public TripActionViewModel TripActions
        {
            get => _tripActions;
            set
            {
                _tripActions = value;
                OnPropertyChanged(nameof(TripActions));
            }
        }

        TripListItem _trip;
        public TripListItem Trip
        {
            get => _trip;
            // Replacing the trip also raises ShowCheckboxes and ShowConsent, because both read
            // Trip.FormId and ShowConsent also reads Trip.ConsentRequired.
            set
            {
                _trip = value;
                OnPropertyChanged(nameof(Trip));
                OnPropertyChanged(nameof(ShowCheckboxes));
                OnPropertyChanged(nameof(ShowConsent));
            }
        }

        bool _consentGiven;
        public bool ConsentGiven
        {
            get => _consentGiven;
            set
            {
                _consentGiven = value;
                OnPropertyChanged(nameof(ConsentGiven));
            }
        }

        TripDetails _tripDetails;
        public TripDetails TripDetails
        {
            get => _tripDetails;
            // Only ShowCheckboxes reads the details, so ShowConsent is not raised here.
            set
            {
                _tripDetails = value;
                OnPropertyChanged(nameof(TripDetails));
                OnPropertyChanged(nameof(ShowCheckboxes));
            }
        }

        /// <summary>
        /// Last value confirmed by the server for each check box id. LoadTripDetails fills it and
        /// each successful toggle updates it. DoUpdateTripCheckBoxValue compares against it to skip
        /// unchanged toggles and to revert failed ones.
        /// </summary>
        Dictionary<int, bool> _tripCheckBoxValues { get; } = new Dictionary<int, bool>();

        public TripDetailsViewModel(TripListItem trip) : base(trip)
        {
            Trip = trip;
            // A toggle runs only while ControlsEnabled holds, that is while not busy and
            // connected.
            CheckboxToggled = new Command(async (param) => await DoUpdateTripCheckBoxValue(param), (param) => ControlsEnabled);

            TapToRefreshViewCommand = new Command(async () => await LoadTripDetails(), () => !IsBusy);

            AddToCalendarCommand = new Command(async () => await AddToCalendar());

            // Each of these three messages carries an updated trip. Assigning it through the
            // setter refreshes ShowConsent and ShowCheckboxes. Cleanup unsubscribes all three.
            MessagingCenter.Subscribe<object, TripListItem>(this, AppConstants.CONSENT_CHANGED, (sender, tripListItem) =>
            {
                Trip = tripListItem;
            });

            MessagingCenter.Subscribe<object, TripListItem>(this, AppConstants.TRIP_PLACE_SECURED, (sender, tripListItem) =>
            {
                Trip = tripListItem;
            });

            MessagingCenter.Subscribe<object, TripListItem>(this, AppConstants.FORM_SUBMISSION_CHANGED, (sender, tripListItem) =>
            {
                Trip = tripListItem;
            });
        }

        protected override void HandleConnectivityChanged(object sender, ConnectivityChangedEventArgs args)
        {
            base.HandleConnectivityChanged(sender, args);

            // ControlsEnabled reads the connection state rather than a stored field, so its change
            // has to be raised by hand.
            OnPropertyChanged(nameof(ControlsEnabled));

            // Until one load has succeeded, each connectivity change starts another attempt in the
            // background. If the device is still offline, that attempt fails at once through
            // OnInitialLoadFail.
            if (!DoneInitialLoad)
            {
                Task.Run(async () => await LoadTripDetails());
            }
        }

        protected override void Initialize()
        {
            base.Initialize();

            // The load runs on a thread-pool task, so Initialize returns before the details
            // arrive.
            Task.Run(async () => await LoadTripDetails());
        }

        async Task LoadTripDetails()
        {
            // Offline, no request is made and the failure state shows at once; IsBusy is left
            // untouched.
            if (!GlobalResources.Instance.IsConnected) {
                OnInitialLoadFail();
                return;
            }

            IsBusy = true;
            TapToRefreshAvailable = false;

            try {
                TripDetails = await TripService.GetTripDetailsAsync(Trip.ItemID);

                // A second successful load on the same instance overwrites the stored values.
                foreach (TripCheckBox checkBox in TripDetails.CheckBoxes)
                {
                    _tripCheckBoxValues[checkBox.CheckBoxId] = checkBox.Checked;
                }

                DoneInitialLoad = true;
            } catch (HttpCodeException) {
                OnInitialLoadFail();
            } catch (Exception e) {
                Crashes.TrackError(e);
                OnInitialLoadFail();
            }

            // The two catch clauses take every exception, so busy is cleared here after both
            // success and failure.
            IsBusy = false;
        }

        /// <summary>
        /// Shows the tap-to-refresh view with the load failure message. It also clears
        /// DoneInitialLoad, so the next connectivity change retries. The connection popup is added
        /// only when offline.
        /// </summary>
        void OnInitialLoadFail()
        {
            TapToRefreshAvailable = true;
            TapToRefreshViewMessage = Messages.TripDetailsPageInitialLoadFailure;
            RetryEnabled = true;
            DoneInitialLoad = false;


            if (!GlobalResources.Instance.IsConnected)
            {
                IsFailedConnectionPopUpVisible = true;
            }
        }

        async Task DoUpdateTripCheckBoxValue(object param)
        {
            // Any parameter that is not a TripCheckBox, including null, is ignored.
            TripCheckBox checkBox = param as TripCheckBox;

            if (checkBox == null)
            {
                return;
            }

            // The id must have been stored by a successful load, since the dictionary indexer
            // throws for a key it lacks.
            bool oldValue = _tripCheckBoxValues[checkBox.CheckBoxId];
            // When the switch value already matches the stored one nothing is sent, so binding
            // echoes do not trigger a server call.
            if (oldValue == checkBox.Toggled)
            {
                return;
            }

            // The switch may pass another instance with the same id, so the instance held in
            // TripDetails is the one changed and sent.
            TripCheckBox masterCheckbox = TripDetails.CheckBoxes.FirstOrDefault(cb => (cb.CheckBoxId == checkBox.CheckBoxId));

            IsBusy = true;
            // A retry passes a copy holding the wanted value, while the live box was reverted. Set
            // once busy, so the switch's own change does not run this command again.
            masterCheckbox.Toggled = checkBox.Toggled;
            IsRetryVisible = false;
            OnPropertyChanged(nameof(ControlsEnabled));

            if (GlobalResources.Instance.IsConnected)
            {
                try
                {
                    WrappedResponse<int?> response = await TripService.UpdateTripCheckBoxValueAsync(Trip.ItemID, masterCheckbox);
                    // The server answers 1 for checked. Any other number, or no value, leaves the
                    // box unchecked: Data 0 or null gives Toggled false. The stored value then
                    // follows the server's answer, not the requested one.
                    masterCheckbox.Toggled = (response.Data.HasValue) && (response.Data.Value == 1);

                    _tripCheckBoxValues[masterCheckbox.CheckBoxId] = masterCheckbox.Toggled;
                }
                catch (HttpCodeException)
                {
                    // This runs before the revert on the next line, so the copy it takes of the
                    // passed box still carries the wanted value.
                    OnTripCheckboxUpdateFail(param);
                    masterCheckbox.Toggled = oldValue;
                }
                catch (Exception e)
                {
                    Crashes.TrackError(e);
                    OnTripCheckboxUpdateFail(param);
                    masterCheckbox.Toggled = oldValue;
                }
            }
            else
            {
                // Offline, nothing is sent: the connection popup shows and the box goes back to
                // its stored value.
                IsFailedConnectionPopUpVisible = true;
                masterCheckbox.Toggled = oldValue;
            }

            IsBusy = false;
            OnPropertyChanged(nameof(ControlsEnabled));
            // Raised so bindings through TripDetails re-read the check box values changed above.
            OnPropertyChanged(nameof(TripDetails));
        }

        /// <summary>
        /// The retry popup resends a new TripCheckBox holding only the id and the wanted Toggled
        /// value. That value differs from the reverted stored one, so the retry is not skipped as
        /// unchanged.
        /// </summary>
        void OnTripCheckboxUpdateFail(object param)
        {
            IsRetryVisible = true;
            RetryMessage = Messages.TripDetailsPageCheckboxUpdateFailure;
            RetryEnabled = true;
            RetryPopupCommand = new Command<TripCheckBox>(async (TripCheckBox c) => await DoUpdateTripCheckBoxValue(c));

            TripCheckBox checkBox = param as TripCheckBox;
            RetryPopupCommandParameter = new TripCheckBox()
            {
                Toggled = checkBox.Toggled,
                CheckBoxId = checkBox.CheckBoxId
            };
        }

        /// <summary>
        /// False while a request runs or while the device is offline.
        /// </summary>
        public bool ControlsEnabled
        {
            get
            {
                return !IsBusy && GlobalResources.Instance.IsConnected;
            }
        }

        public ICommand CheckboxToggled { protected set; get; }

        public ICommand AddToCalendarCommand { protected set; get; }

        async Task AddToCalendar()
        {
            try
            {
                var permission = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Calendar);

                // A denial on iOS is not requested again here. Instead an alert offers the app's
                // settings page, and the method returns without waiting for that alert.
                if (permission == PermissionStatus.Denied && Device.RuntimePlatform == Device.iOS)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        var goToSettings = await Application.Current.MainPage.DisplayAlert(Messages.PermissionCalendarMessageHeading, Messages.PermissionCalendarMessageBody, Messages.AlertOK, Messages.MiscGoToSettings);

                        // DisplayAlert returns false for its cancel button, which here is the
                        // go-to-settings choice, so false opens the settings page.
                        if (!goToSettings)
                        {
                            await Launcher.OpenAsync(new Uri("app-settings:"));
                        }
                    });

                    return;
                }

                // Any status other than granted leads to a request, including a denial on other
                // platforms. The rationale alert comes first only when the plugin says one should
                // be shown.
                if (permission != PermissionStatus.Granted)
                {
                    if (await CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(Permission.Calendar))
                    {
                        await Application.Current.MainPage.DisplayAlert(Messages.PermissionCalendarMessageHeading, Messages.PermissionCalendarMessageBody, Messages.MiscOk);
                    }

                    var results = await CrossPermissions.Current.RequestPermissionsAsync(Permission.Calendar);

                    // If the results hold no calendar entry, the earlier status stays, and it is
                    // treated as not granted below.
                    if (results.ContainsKey(Permission.Calendar))
                    {
                        permission = results[Permission.Calendar];
                    }
                }

                if (permission == PermissionStatus.Granted)
                {
                    var calendars = await CrossCalendars.Current.GetCalendarsAsync();

                    if (calendars != null && calendars.Count > 0)
                    {
                        // Only calendars that accept edits can be chosen.
                        var editableCalendars = calendars.Where(c => (c.CanEditEvents)).ToList();

                        Plugin.Calendars.Abstractions.Calendar toUseCal;

                        // With more than one editable calendar, the user picks one by name;
                        // cancelling or dismissing the sheet leaves the calendar unchanged.
                        if (editableCalendars.Count > 1)
                        {
                            var selected = await Application.Current.MainPage.DisplayActionSheet(Messages.CalendarSelectHeading, Messages.MiscCancel, null,
                                editableCalendars.Select(c => (c.Name)).ToArray());

                            if (selected == null || selected.Equals(Messages.MiscCancel))
                            {
                                return;
                            }

                            // Matching is by name, so if several calendars share a name, the first
                            // one is used.
                            toUseCal = editableCalendars.FirstOrDefault(c => c.Name.Equals(selected));
                        }
                        else
                        {
                            toUseCal = editableCalendars[0];
                        }

                        if (toUseCal != null)
                        {
                            // Looks up the event saved by SaveTripCalendarEvent under this trip id
                            // and calendar name. When none comes back, a new all-day event is
                            // built from the trip.
                            Plugin.Calendars.Abstractions.CalendarEvent evt = App.GetTripCalendarEvent(Trip.ItemID, toUseCal.Name);
                            
                            if (evt == null)
                            {
                                evt = new Plugin.Calendars.Abstractions.CalendarEvent()
                                {
                                    Name = Trip.Name,
                                    Start = Trip.StartDate,
                                    End = Trip.DatesMatch ? Trip.StartDate.AddDays(1) : Trip.EndDate,
                                    AllDay = true
                                };
                            }

                            await CrossCalendars.Current.AddOrUpdateEventAsync(toUseCal, evt);

                            // Saved after the add, so a later call for this trip and calendar
                            // finds the same event.
                            App.SaveTripCalendarEvent(Trip.ItemID, toUseCal.Name, evt);

                            await Application.Current.MainPage.DisplayAlert("", string.Format(Messages.CalendarSuccess, toUseCal.Name), Messages.MiscOk);
                        }
                        else
                        {
                            await Application.Current.MainPage.DisplayAlert("", Messages.CalendarNoneFound, Messages.MiscOk);
                        }
                    } else
                    {
                        await Application.Current.MainPage.DisplayAlert("", Messages.CalendarNoneFound, Messages.MiscOk);
                    }
                }
                else
                {
                    // Permission denied
                    await Application.Current.MainPage.DisplayAlert("", Messages.CalendarPermissionDenied, Messages.MiscOk);
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Unauthorized access gets its own message; any other exception shows the generic
                // calendar error.
                await Application.Current.MainPage.DisplayAlert("", Messages.CalendarPermissionUnauthorized, Messages.MiscOk);
            } catch (Exception)
            {
                await Application.Current.MainPage.DisplayAlert("", Messages.CalendarGenericError, Messages.MiscOk);
            }
        }

        /// <summary>
        /// Besides the base clean-up, removes the three trip subscriptions made in the constructor.
        /// </summary>
        public override void Cleanup()
        {
            base.Cleanup();
            MessagingCenter.Unsubscribe<object, TripListItem>(this, AppConstants.CONSENT_CHANGED);
            MessagingCenter.Unsubscribe<object, TripListItem>(this, AppConstants.TRIP_PLACE_SECURED);
            MessagingCenter.Unsubscribe<object, TripListItem>(this, AppConstants.FORM_SUBMISSION_CHANGED);
        }

        public bool ShowCheckboxes
        {
            get
            {
                // Check boxes show only when details are loaded and have check boxes, and the trip
                // has no form id. A trip with any FormId value never shows them.
                if (TripDetails != null && TripDetails.HasCheckBoxes)
                {
                    return !Trip.FormId.HasValue;
                }

                return false;
            }
        }

        public bool ShowConsent
        {
            get
            {
                // Consent shows only for trips that require it and have no form id; it does not
                // depend on TripDetails.
                if (Trip.ConsentRequired)
                {
                    return !Trip.FormId.HasValue;
                }

                return false;
            }
        }
    }
}
