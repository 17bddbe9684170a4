/*
 * Builds the grouped settings menu once, in the constructor; each item pairs a localized title
 * with the type of page to open. Groups are listed in the order your details, payments, linked
 * accounts, other. Linked accounts and alert configuration appear only when the selected account
 * is available for selection. The linked accounts group is left out when it has no items.
 */
using System.Collections.Generic;
using BrineNo.Resources.Messages;
using BrineNo.ViewModels.Base;
using BrineNo.Views.Alerts;
using BrineNo.Views.Base;
using BrineNo.Views.Home;
using BrineNo.Views.Settings;
using BrineNo.Views.Settings.PayAgreements;
using Xamarin.Forms;
using BrineNo.Resources;

namespace BrineNo.ViewModels.Settings
{
    public class RootSettingsViewModel : BaseViewModel
    {
        public List<ListViewGrouping<RootSettingsMenuItem>> SettingsMenuItems { get; set; }

        public RootSettingsViewModel()
        {
            PageTitle = Messages.SettingsMenuPageTitle;

            var list = new List<ListViewGrouping<RootSettingsMenuItem>>();

            var yourDetailsGroup = new ListViewGrouping<RootSettingsMenuItem>(Messages.SettingsMenuYourDetails, true, true);

            var paymentsGroup = new ListViewGrouping<RootSettingsMenuItem>(Messages.SettingsMenuPayments, true, true);

            var linkedAccountsGroup = new ListViewGrouping<RootSettingsMenuItem>(Messages.SettingsMenuLinkedAccountsGroup, true, true);

            var otherGroup = new ListViewGrouping<RootSettingsMenuItem>(Messages.SettingsMenuOther, true, true);

            yourDetailsGroup.Add(new RootSettingsMenuItem
            {
                Title = Messages.SettingsMenuNameAndAddress,
                TargetType = typeof(AddressPage)
            });

            yourDetailsGroup.Add(new RootSettingsMenuItem
            {
                Title = Messages.SettingsMenuPassword,
                TargetType = typeof(ChangePasswordPage)
            });

            yourDetailsGroup.Add(new RootSettingsMenuItem
            {
                Title = Messages.SettingsChangeEmailAddress,
                TargetType = typeof(ChangeEmailAddressPage)
            });

            // Pay agreements
            paymentsGroup.Add(new RootSettingsMenuItem
            {
                Title = Messages.SettingsMenuManageRecurringPayments,
                TargetType = typeof(RootPayAgreementPage)
            });
            // A null SelectedAccount counts as false, so both optional items are left out.
            if (GlobalResources.Instance.SelectedAccount?.AvailableForSelection ?? false)
            {
                linkedAccountsGroup.Add(new RootSettingsMenuItem
                {
                    Title = Messages.SettingsMenuLinkedAccounts,
                    TargetType = typeof(LinkedAccountsPage)
                });

                otherGroup.Add(new RootSettingsMenuItem
                {
                    Title = Messages.SettingsMenuConfigureAlerts,
                    TargetType = typeof(RootAlertConfigPage)
                });
            }

            // Added after the conditional item, so delete account is always last in its group.
            otherGroup.Add(new RootSettingsMenuItem
            {
                Title = Messages.SettingsMenuDeleteAccount,
                TargetType = typeof(DeleteAccountPage)
            });

            list.Add(yourDetailsGroup);
            list.Add(paymentsGroup);
            // An empty group is not added, so the menu has no group without items.
            if (linkedAccountsGroup.Count > 0)
            {
                list.Add(linkedAccountsGroup);
            }

            list.Add(otherGroup);

            // The menu is fixed at construction; a later change to the selected account does not
            // update it.
            SettingsMenuItems = list;
        }
    }
}
