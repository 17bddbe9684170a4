/*
 * Builds the side menu once, at construction, as up to three titled groups, using the app-wide
 * login and account state in GlobalResources. The home group has a greeting header, and it and
 * most payment entries appear only when the selected account is available for selection. History
 * and contact entries appear only when the login has joined accounts. Settings, help, about and
 * sign-out entries are always added. Empty groups are left out, so the final list holds one to
 * three groups, in the order home, payments, settings.
 */
using BrineNo.Resources;
using BrineNo.Resources.Messages;
using BrineNo.RestService;
using BrineNo.Utility;
using BrineNo.ViewModels.Base;
using BrineNo.Views.Alerts;
using BrineNo.Views.Base;
using BrineNo.Views.Contact;
using BrineNo.Views.Help;
using BrineNo.Views.Home;
using BrineNo.Views.Login;
using BrineNo.Views.Payments;
using BrineNo.Views.Settings;
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace BrineNo.ViewModels.Home
{
    public class RootMenuViewModel : BaseViewModel
    {
        public List<ListViewGrouping<RootMasterDetailPageMenuItem>> MenuItems { get; set; }

        public RootMenuViewModel()
        {
            // A null login or an empty name becomes an empty string, so the header is the greeting
            // followed by a trailing space.
            string firstName = GlobalResources.Instance.CustomerLoginData?.FirstName;
            ListViewGrouping<RootMasterDetailPageMenuItem> homeGroup =
                new ListViewGrouping<RootMasterDetailPageMenuItem>(
                    String.Join(" ", Messages.MenuGreeting, !String.IsNullOrEmpty(firstName) ? firstName : String.Empty),
                    true, false);
            List<ListViewGrouping<RootMasterDetailPageMenuItem>> menuItems =
                new List<ListViewGrouping<RootMasterDetailPageMenuItem>>();
            ListViewGrouping<RootMasterDetailPageMenuItem> paymentGroup =
                new ListViewGrouping<RootMasterDetailPageMenuItem>(Messages.MenuPayments, true, true);
            ListViewGrouping<RootMasterDetailPageMenuItem> settingGroup =
                new ListViewGrouping<RootMasterDetailPageMenuItem>(String.Empty, true, true);
            // Checking for null first means a missing selected account skips the account-bound
            // entries instead of throwing.
            if (GlobalResources.Instance.SelectedAccount != null && GlobalResources.Instance.SelectedAccount.AvailableForSelection)
            {
                AddActiveLinkedAccountMenuItems(paymentGroup, homeGroup);
            }

            // A null login or null JoinedAccountData makes the left side null, and null > 0 is
            // false, so these entries are skipped.
            if (GlobalResources.Instance.CustomerLoginData?.JoinedAccountData?.Count > 0)
            {
                AddLinkedAccountMenuItems(paymentGroup, settingGroup);
            }

            // The settings group always gets four entries, so it is never empty and is always in
            // the menu.
            AddAllVisibleMenuItems(settingGroup);

            // The order of these calls sets the order of the groups in the menu.
            AddMenuGroupIfNotEmpty(homeGroup, menuItems);
            AddMenuGroupIfNotEmpty(paymentGroup, menuItems);
            AddMenuGroupIfNotEmpty(settingGroup, menuItems);

            MenuItems = menuItems;
        }

        private static void AddAllVisibleMenuItems(ListViewGrouping<RootMasterDetailPageMenuItem> settingGroup)
        {
            settingGroup.Add(new RootMasterDetailPageMenuItem
            {
                Title = Messages.MenuSettings,
                TargetType = typeof(RootSettingsPage)
            });
            // Help has no target page and opens only through its command.
            settingGroup.Add(new RootMasterDetailPageMenuItem
            {
                Title = Messages.MenuHelp,
                TargetType = null,
                OnClickCommand = new Command(async () => await App.OpenHelpPage())
            });
            settingGroup.Add(new RootMasterDetailPageMenuItem
            {
                Title = Messages.MenuAbout,
                TargetType = typeof(AboutPage)
            });

            // Sign-out has both a target page and a command that runs RequestHandler.SignOut.
            settingGroup.Add(new RootMasterDetailPageMenuItem
            {
                Title = Messages.MenuSignOut,
                TargetType = typeof(WelcomePage),
                OnClickCommand = new Command(RequestHandler.SignOut)
            });
        }

        /// <summary>
        /// The entries go into two groups: history under payments and contact under settings. So a
        /// user with joined accounts but no usable selected account gets a payments group holding
        /// only history.
        /// </summary>
        private static void AddLinkedAccountMenuItems(ListViewGrouping<RootMasterDetailPageMenuItem> paymentGroup, ListViewGrouping<RootMasterDetailPageMenuItem> settingGroup)
        {
            paymentGroup.Add(new RootMasterDetailPageMenuItem
            {
                Title = Messages.MenuHistory,
                TargetType = typeof(PaymentHistoryPage)
            });
            settingGroup.Add(new RootMasterDetailPageMenuItem
            {
                Title = Messages.MenuContact,
                TargetType = typeof(RootContactPage)
            });
        }

        /// <summary>
        /// Skips empty groups; for example, with no usable selected account and no joined accounts,
        /// only the settings group is added.
        /// </summary>
        private static void AddMenuGroupIfNotEmpty(ListViewGrouping<RootMasterDetailPageMenuItem> menuGroup, List<ListViewGrouping<RootMasterDetailPageMenuItem>> menuItems)
        {
            if (menuGroup.Count > 0)
            {
                menuItems.Add(menuGroup);
            }
        }

        /// <summary>
        /// Adds four payment entries and five home entries. Three payment entries share
        /// RootPaymentsPage and differ only in the list page type passed as their parameter.
        /// </summary>
        private static void AddActiveLinkedAccountMenuItems(ListViewGrouping<RootMasterDetailPageMenuItem> paymentGroup, ListViewGrouping<RootMasterDetailPageMenuItem> homeGroup)
        {
            paymentGroup.Add(new RootMasterDetailPageMenuItem
            {
                Title = Messages.MenuQuickTopup,
                TargetType = typeof(QuickTopupPage)
            });
            paymentGroup.Add(new RootMasterDetailPageMenuItem
            {
                Title = Messages.MenuBalances,
                TargetType = typeof(RootPaymentsPage),
                Parameters = new object[] { typeof(PurseListPage) }
            });
            paymentGroup.Add(new RootMasterDetailPageMenuItem
            {
                Title = Messages.MenuTrips,
                TargetType = typeof(RootPaymentsPage),
                Parameters = new object[] { typeof(TripListPage) }
            });
            paymentGroup.Add(new RootMasterDetailPageMenuItem
            {
                Title = Messages.MenuProducts,
                TargetType = typeof(RootPaymentsPage),
                Parameters = new object[] { typeof(StockItemListPage) }
            });
            homeGroup.Add(new RootMasterDetailPageMenuItem
            {
                Title = Messages.MenuHome,
                TargetType = typeof(RootHomePage)
            });
            homeGroup.Add(new RootMasterDetailPageMenuItem()
            {
                Title = Messages.MenuAlerts,
                TargetType = typeof(RootAlertsPage)
            });

            homeGroup.Add(new RootMasterDetailPageMenuItem
            {
                Title = Messages.MenuAccounts,
                TargetType = typeof(LinkedAccountsPage)
            });
            homeGroup.Add(new RootMasterDetailPageMenuItem
            {
                Title = Messages.MenuCalendar,
                TargetType = typeof(PurseCalendarSelectionPage)
            });
            homeGroup.Add(new RootMasterDetailPageMenuItem
            {
                Title = Messages.MenuParentsEvening,
                TargetType = typeof(BrineNo.Views.ParentsEvening.ParentsEveningMeetingSelectionPage)
            });
        }
    }
}
