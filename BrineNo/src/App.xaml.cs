/*
 * Runs app startup and resume, then sets up the session after login. It fetches site info for each
 * joined account, picks the selected account (preferring one remembered in
 * Application.Current.Properties), registers any stored push tokens and chooses the root page from
 * that selection. RefreshJoinedAccountsOnlineAsync repeats the selection step with freshly fetched
 * accounts and switches the root page only when the current one no longer fits. It also keeps trip
 * calendar events as one JSON dictionary in the application properties, and opens a help link
 * fetched from the server.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Microsoft.AppCenter.Crashes;
using Plugin.Calendars.Abstractions;
using BrineNo.Exceptions;
using BrineNo.Models;
using BrineNo.Models.Login;
using BrineNo.Resources;
using BrineNo.Resources.Messages;
using BrineNo.RestService;
using BrineNo.Utility;
using BrineNo.ViewModels.Payments;
using BrineNo.Views.Base;
using BrineNo.Views.Home;
using BrineNo.Views.Login;
using BrineNo.Views.Settings;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace BrineNo
{
    public partial class App : Application
    {
        public App()
        {
            InitializeComponent();
        }

        protected override void OnStart()
        {
            MainPage = new TranslucentNavigationPage(new SplashScreenPage());
        }

        /// <summary>
        /// OnResume is async void, so any exception left uncaught here would escape with no caller
        /// to observe it. HTTP status failures from the ping are ignored, and every other exception
        /// is reported to App Center.
        /// </summary>
        protected override async void OnResume()
        {
            try
            {
                await UtilityService.CheckAuthenticatedPing();
            }
            catch (HttpCodeException)
            {
            }
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
            }
        }

        /// <summary>
        /// The username must be stored first, because the account refresh and token registration
        /// calls below read it from GlobalResources.
        /// </summary>
        public static async Task InitializeData(string username)
        {
            // Set the username in the global resources
            GlobalResources.Instance.Username = username;

            // This must finish before the page choice below, since it sets SelectedAccount.
            await InitializeSelectedAccountAndSiteLinksAsync();
            await CheckForPushNotificationTokens();

            // Set the main page
            Device.BeginInvokeOnMainThread(() =>
            {
                // With a selected account the main shell opens directly; without one the user
                // lands on the linked-accounts page.
                if (GlobalResources.Instance.SelectedAccount != null)
                {
                    App.Current.MainPage = new RootMasterDetailPage();
                }
                else
                {
                    App.Current.MainPage = new RootLinkedAccountsDetailPage();
                }
            });
        }

        public static async Task RefreshJoinedAccountsOnlineAsync()
        {
            // The new list replaces JoinedAccountData, and the selection below is recomputed from
            // it.
            var joinedAccounts = await UserService.GetJoinedAccountData(GlobalResources.Instance.Username);
            var customerLoginData = GlobalResources.Instance.CustomerLoginData;
            customerLoginData.JoinedAccountData = new ObservableCollection<JoinedAccountData>(joinedAccounts);
            GlobalResources.Instance.CustomerLoginData = customerLoginData;
            await InitializeSelectedAccountAndSiteLinksAsync();
            Device.BeginInvokeOnMainThread(async () =>
            {
                // A null account list counts as having no accounts. The linked-accounts page is
                // rebuilt when its IsNoAccounts flag no longer matches that count check.
                if (GlobalResources.Instance.SelectedAccount == null && (!(Application.Current.MainPage is RootLinkedAccountsDetailPage) || ((RootLinkedAccountsDetailPage)Application.Current.MainPage).IsNoAccounts != !(GlobalResources.Instance.CustomerLoginData?.JoinedAccountData?.Count > 0)))
                {
                    // Example: the current page has IsNoAccounts true, and the refresh now returns
                    // two accounts, none of them selectable. The count check gives false, which
                    // differs from true, so a new page is built to show the accounts.
                    Application.Current.MainPage = new RootLinkedAccountsDetailPage();
                }
                else if (GlobalResources.Instance.SelectedAccount != null && Application.Current.MainPage is RootLinkedAccountsDetailPage)
                {
                    // An account became selectable while the user was on the linked-accounts page,
                    // so the main shell replaces it. LinkedAccountsPage is pushed onto its detail
                    // stack so the user still sees linked accounts.
                    Application.Current.MainPage = new RootMasterDetailPage();
                    await ((RootMasterDetailPage)Application.Current.MainPage).Detail.Navigation.PushAsync(new LinkedAccountsPage());
                }
            });
        }

        /// <summary>
        /// Selection precedence while scanning: first the first selectable account, then the first
        /// selectable account on the remembered site, then the selectable account matching both
        /// remembered IDs. Example: the remembered value is (7, 3) and the accounts are A (site 1),
        /// B (site 3, account 5) and C (site 3, account 7). The first pick is A, B replaces it by
        /// site and C replaces B by exact match. Once the site match is used, later accounts on
        /// that site can't replace the exact match.
        /// </summary>
        public static async Task InitializeSelectedAccountAndSiteLinksAsync()
        {
            JoinedAccountData selectedAccount = null;
            // Site links are (SiteID, SiteUserID) pairs, in the reverse order of the remembered
            // tuple.
            var siteLinks = new HashSet<Tuple<int, int>>();
            Tuple<int, int> lastSelectedAccount = null;
            var newSiteInfo = new Dictionary<int, SiteInfo>();
            var siteInfoAdded = false;
            var lastSelectedAccountUsed = false;
            var lastSelectedSiteUsed = false;

            // Check if the the user has selected an account previously
            if (Application.Current.Properties.ContainsKey(AppConstants.SELECTED_ACCOUNT_PROPERTY))
            {
                // Read back as (AccountID, SiteID), the order written below when a selection is
                // saved.
                lastSelectedAccount = Application.Current.Properties[AppConstants.SELECTED_ACCOUNT_PROPERTY].ToString().DeserializeFromJson<Tuple<int, int>>();
            }

            // Search all linked accounts to initialize the available selections
            foreach (var joinedAccount in GlobalResources.Instance.CustomerLoginData.JoinedAccountData)
            {
                // Get the site info from the server
                if (!GlobalResources.Instance.SiteInfo.ContainsKey(joinedAccount.SiteID))
                {
                    // Several accounts can share a site, and this check fetches each site's info
                    // once per run.
                    if (!newSiteInfo.ContainsKey(joinedAccount.SiteID))
                    {
                        var siteInfo = await SafeHttpSender.SafeCallHttpFunction(async () =>
                        {
                            return await UserService.GetSiteInfoAsync(joinedAccount.SiteID);
                        }, HandleRequestHttpFailure, HandleRequestException, () => { }, () => { });

                        // A null result leaves the site out of newSiteInfo, so its accounts are
                        // skipped for links and selection below.
                        if (siteInfo != null)
                        {
                            newSiteInfo[joinedAccount.SiteID] = siteInfo;
                            siteInfoAdded = true;
                        }
                    }
                }
                else
                {
                    // Only sites that still have a joined account are copied forward, so sites no
                    // longer referenced drop out of the new dictionary.
                    newSiteInfo[joinedAccount.SiteID] = GlobalResources.Instance.SiteInfo[joinedAccount.SiteID];
                }

                // If the site info does not come back, it should not be added to the linked accounts
                if (newSiteInfo.ContainsKey(joinedAccount.SiteID))
                {
                    siteLinks.Add(new Tuple<int, int>(joinedAccount.SiteID, joinedAccount.SiteUserID));

                    // Select an account automatically if it is available for selection
                    if (joinedAccount.AvailableForSelection)
                    {
                        // Pick an account to select by default if it the first selectable account - show home page on app launch if only one is available
                        if (selectedAccount == null)
                        {
                            selectedAccount = joinedAccount;
                        }

                        // If there are multiple site links, select the last selected - prefer that over the top level account
                        if (lastSelectedAccount != null && !lastSelectedSiteUsed && joinedAccount.SiteID == lastSelectedAccount.Item2)
                        {
                            selectedAccount = joinedAccount;
                            lastSelectedSiteUsed = true;
                        }

                        // If there are multiple accounts under the customer account, select the last account that was selected
                        if (lastSelectedAccount != null && joinedAccount.AccountID == lastSelectedAccount.Item1 && joinedAccount.SiteID == lastSelectedAccount.Item2)
                        {
                            selectedAccount = joinedAccount;
                            lastSelectedAccountUsed = true;
                        }
                    }
                }
            }

            // Set the global resources
            GlobalResources.Instance.SelectedAccount = selectedAccount;
            GlobalResources.Instance.SiteLinks = siteLinks;
            // The cache is replaced and SITEINFO_CHANGED is sent when a site was fetched or the
            // site count changed. Example: the cache holds sites 1 and 2, but accounts remain only
            // on site 1. Counts 2 and 1 differ, so subscribers are told.
            if (siteInfoAdded || GlobalResources.Instance.SiteInfo.Count != newSiteInfo.Count)
            {
                GlobalResources.Instance.SiteInfo = newSiteInfo;
                MessagingCenter.Send<object>(Application.Current, AppConstants.SITEINFO_CHANGED);
            }

            if (selectedAccount != null)
            {
                // When the exact remembered account was chosen, the stored property already holds
                // it, so neither the save nor the SELECTED_ACCOUNT_CHANGED message is repeated.
                if (!lastSelectedAccountUsed)
                {
                    // Save the selected account to the application properties if it does not already have the lastSelectedAccount stored
                    Application.Current.Properties[AppConstants.SELECTED_ACCOUNT_PROPERTY] = new Tuple<int, int>(selectedAccount.AccountID, selectedAccount.SiteID).SerializeToJson();
                    MessagingCenter.Send<object, ItemListType>(Application.Current, AppConstants.SELECTED_ACCOUNT_CHANGED, ItemListType.None);
                }
            }
            else
            {
                // Clear the last selected account if one shouldn't have been remembered
                if (Application.Current.Properties.ContainsKey(AppConstants.SELECTED_ACCOUNT_PROPERTY))
                {
                    // With no selectable account, the remembered choice is dropped so a later
                    // login starts fresh.
                    Application.Current.Properties.Remove(AppConstants.SELECTED_ACCOUNT_PROPERTY);
                }
            }

            if (GlobalResources.Instance.ActiveBasket == null)
            {
                // The basket is fetched only while none is cached. It is awaited outside
                // SafeCallHttpFunction, so any exception it throws reaches the caller.
                GlobalResources.Instance.ActiveBasket =  await RestService.TransactionService.GetAllBasketAsync();
            }
        }

        private static void HandleRequestHttpFailure(HttpCodeException e)
        {
            // Passed as the HTTP-failure handler, so failed status codes in the calls above are
            // skipped without a report.
            return;
        }

        private static void HandleRequestException(Exception e)
        {
            // Passed as the general exception handler, so unexpected errors are reported to App
            // Center while the flow continues.
            Microsoft.AppCenter.Crashes.Crashes.TrackError(e);
        }

        private static async Task CheckForPushNotificationTokens()
        {
            // Device label sent with each token, for example "Pixel - Pixel 6".
            var device = DeviceInfo.Name + " - " + DeviceInfo.Model;
            // Each token is sent only when one is stored in Preferences, so both, one or neither
            // may be registered.
            if (Preferences.ContainsKey(AppConstants.FIREBASE_REGISTRATION_TOKEN))
            {
                await SafeHttpSender.SafeCallHttpFunction(async () =>
                {
                    await UserService.StoreFirebaseTokenAsync(GlobalResources.Instance.Username, device, Preferences.Get(AppConstants.FIREBASE_REGISTRATION_TOKEN, string.Empty));
                }, HandleRequestHttpFailure, HandleRequestException, () => { }, () => { });
            }

            if (Preferences.ContainsKey(AppConstants.AWS_REGISTRATION_TOKEN))
            {
                await SafeHttpSender.SafeCallHttpFunction(async () =>
                {
                    // The device type falls back to Android when none was stored.
                    await UserService.StoreAwsTokenAsync(GlobalResources.Instance.Username, device, Preferences.Get(AppConstants.AWS_REGISTRATION_TOKEN, string.Empty), (MobileDeviceType)Preferences.Get(AppConstants.DEVICE_TYPE, (int)MobileDeviceType.Android));
                }, HandleRequestHttpFailure, HandleRequestException, () => { }, () => { });
            }
        }

        public static void SaveTripCalendarEvent(int tripID, string calendarName, CalendarEvent calendarEvent)
        {
            var tripCalendars = new Dictionary<string, CalendarEvent>();

            if (Application.Current.Properties.ContainsKey(AppConstants.TRIP_CALENDAR_EVENTS_PROPERTY))
            {
                // The whole dictionary is read, changed and written back as one JSON string.
                tripCalendars = Application.Current.Properties[AppConstants.TRIP_CALENDAR_EVENTS_PROPERTY].ToString().DeserializeFromJson<Dictionary<string, CalendarEvent>>();
            }

            var key = CreateTripCalendarDictionaryKey(tripID, calendarName);
            // An existing event for the same trip and calendar is replaced, otherwise a new entry
            // is added.
            if (tripCalendars.ContainsKey(key))
            {
                tripCalendars[key] = calendarEvent;
            }
            else
            {
                tripCalendars.Add(key, calendarEvent);
            }

            Application.Current.Properties[AppConstants.TRIP_CALENDAR_EVENTS_PROPERTY] = tripCalendars.SerializeToJson();
        }

        public static CalendarEvent GetTripCalendarEvent(int tripID, string calendarName)
        {
            var key = CreateTripCalendarDictionaryKey(tripID, calendarName);
            // Returns null both when nothing has been saved yet and when this trip and calendar
            // pair has no entry.
            if (Application.Current.Properties.ContainsKey(AppConstants.TRIP_CALENDAR_EVENTS_PROPERTY))
            {
                var tripCalendars = Application.Current.Properties[AppConstants.TRIP_CALENDAR_EVENTS_PROPERTY].ToString().DeserializeFromJson<Dictionary<string, CalendarEvent>>();
                if (tripCalendars.ContainsKey(key))
                {
                    return tripCalendars[key];
                }
            }

            return null;
        }

        private static string CreateTripCalendarDictionaryKey(int tripID, string calendarName)
        {
            // Trip 42 with calendar "Work" gives the key "42,Work".
            return string.Join(",", tripID, calendarName);
        }

        public static async Task OpenHelpPage()
        {
            // Get help link from bo desktop
            var response = await SafeHttpSender.SafeCallHttpFunction(
                async () =>
                {
                    return await HelpService.GetHelpLink(HelpService.PARENT_INFORMATION_PAGE);
                },
                async (e) => { await App.Current.MainPage.DisplayAlert(string.Empty, Messages.HelpLinkError, Messages.AlertOK); },
                async (e) => { await App.Current.MainPage.DisplayAlert(string.Empty, Messages.HelpLinkError, Messages.AlertOK); Microsoft.AppCenter.Crashes.Crashes.TrackError(e); },
                async () => { await App.Current.MainPage.DisplayAlert(string.Empty, Messages.FailedConnection, Messages.AlertOK); },
                () => { });

            // The browser is opened only when a response came back, and its Url is parsed as a
            // Uri.
            if (response != null)
            {
                await Launcher.OpenAsync(new Uri(response.Url));
            }
        }
    }
}
