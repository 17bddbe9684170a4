/*
 * Shows the customer's linked accounts and lets the user unlink one after a confirmation dialog.
 * The list itself lives in GlobalResources.Instance.CustomerLoginData.JoinedAccountData and is
 * reloaded through App.RefreshJoinedAccountsOnlineAsync. This view model reads only the list's
 * count, to choose between a full-view tap-to-refresh message and a retry popup. Loading and
 * unlinking both run inside SafeHttpSender.SafeCallHttpFunction, with callbacks for HTTP failures,
 * other exceptions and a lost connection, and a last callback that clears IsBusy.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.AppCenter.Crashes;
using BrineNo.Exceptions;
using BrineNo.Models.Login;
using BrineNo.Resources;
using BrineNo.Resources.Messages;
using BrineNo.RestService;
using BrineNo.RestService.Settings;
using BrineNo.Utility;
using BrineNo.ViewModels.Base;
using BrineNo.Views.Home;
using BrineNo.Views.Settings;
using Xamarin.Forms;

namespace BrineNo.ViewModels.Settings
{
    public class LinkedAccountsViewModel : BaseViewModel
    {
        public LinkedAccountsViewModel()
        {
            PageTitle = Messages.LinkedAccountsPageTitle;

            RetryMessage = Messages.LinkedAccountsRetryMessage;

            // The load command and the tap-to-refresh command run the same load. Their can-execute
            // checks read IsBusy, and the load method checks IsBusy again itself.
            LoadJoinedAccountData = new Command(
                async () => await DoLoadJoinedAccountDataAsync(),
                () => !IsBusy
            );

            TapToRefreshViewCommand = new Command(
                async () => await DoLoadJoinedAccountDataAsync(),
                () => !IsBusy
            );

            // The parameter is the bound list item, which DoUnlinkAccount casts to
            // JoinedAccountData.
            UnlinkAccountCommand = new Command<object>(
                async account => await DoUnlinkAccount(account),
                account => !IsBusy
                );
        }

        protected override void OnAppearing()
        {
            // Posted to the main thread so the page can appear without waiting for the network
            // call, and the IsBusy check and the list changes run on the UI thread.
            Device.BeginInvokeOnMainThread(async () => await DoLoadJoinedAccountDataAsync());
        }

        public ICommand LoadJoinedAccountData { get; protected set; }
        public ICommand UnlinkAccountCommand { get; protected set; }

        /// <summary>
        /// When offline it only shows the connection popup and leaves IsBusy untouched. The IsBusy
        /// guard stops a second load from starting while one runs. This same method is handed to
        /// the failure handler as the retry action.
        /// </summary>
        private async Task DoLoadJoinedAccountDataAsync()
        {
            if (!GlobalResources.Instance.IsConnected)
            {
                IsFailedConnectionPopUpVisible = true;
                return;
            }

            if (!IsBusy)
            {
                IsBusy = true;
                IsRetryVisible = false;

                await SafeHttpSender.SafeCallHttpFunction(
                    DoLoadJoinedAccountDataCall,
                    e => HandleRequestFailure(e, DoLoadJoinedAccountDataAsync, Messages.LinkedAccountsRetryMessage),
                    HandleRequestException,
                    () => IsFailedConnectionPopUpVisible = true,
                    () => IsBusy = false
                );
            }
        }

        private async Task DoLoadJoinedAccountDataCall()
        {
            await App.RefreshJoinedAccountsOnlineAsync();

            // Check if there's data for display
            CheckForEmptyLinkedAccountsList();
        }

        /// <summary>
        /// The connection is checked only after the dialog closes, so when offline the connection
        /// popup appears whichever button was pressed. A retry reruns this whole method, so the
        /// user confirms again.
        /// </summary>
        private async Task DoUnlinkAccount(object account)
        {
            var accountData = account as JoinedAccountData;

            var answer = await Application.Current.MainPage.DisplayAlert(
                Messages.LinkedAccountsPageUnlinkDialogTitle,
                string.Format(Messages.LinkedAccountsPageUnlinkDialogMessage, accountData.FormattedName),
                Messages.LinkedAccountsPageUnlinkDialogOk,
                Messages.LinkedAccountsPageUnlinkDialogCancel
            );

            if (!GlobalResources.Instance.IsConnected)
            {
                IsFailedConnectionPopUpVisible = true;
                return;
            }

            if (answer)
            {
                await SafeHttpSender.SafeCallHttpFunction(
                    async () => await DoUnlinkAccountCall(accountData),
                    e => HandleRequestFailure(e, () => DoUnlinkAccount(account), Messages.LinkedAccountsUnlinkRetryMessage),
                    HandleRequestException,
                    () => IsFailedConnectionPopUpVisible = true,
                    () => IsBusy = false
                );
            }
        }

        /// <summary>
        /// IsBusy is set here, inside the guarded call, so the last callback of
        /// SafeCallHttpFunction clears it. After the unlink, the shared list is reloaded so the
        /// removed account drops out before the empty check.
        /// </summary>
        private async Task DoUnlinkAccountCall(JoinedAccountData accountData)
        {
            IsBusy = true;
            IsRetryVisible = false;

            await UserService.UnlinkAccountAsync(accountData.SiteID, accountData.SiteUserID, accountData.AccountID);

            // Load new data
            await App.RefreshJoinedAccountsOnlineAsync();

            // Check if there's data for display
            CheckForEmptyLinkedAccountsList();
        }

        /// <summary>
        /// One or more accounts hides the tap-to-refresh view. An empty list shows it with the
        /// empty-list message and enables retry.
        /// </summary>
        private void CheckForEmptyLinkedAccountsList()
        {
            // Check if there's data for display
            if (GlobalResources.Instance.CustomerLoginData.JoinedAccountData.Count > 0)
            {
                TapToRefreshAvailable = false;
            }
            else
            {
                RetryEnabled = true;
                TapToRefreshAvailable = true;
                TapToRefreshViewMessage = Messages.LinkedAccountsEmpty;
            }
        }

        /// <summary>
        /// e.ShouldRetry sets RetryEnabled, and the list count picks the view: an empty list shows
        /// the full-view tap-to-refresh, otherwise the retry popup shows. Only a retriable failure
        /// with accounts on screen replaces RetryPopupCommand. For example, a retriable unlink
        /// failure with two accounts listed shows the popup, and its button reruns DoUnlinkAccount
        /// for the same account.
        /// </summary>
        private void HandleRequestFailure(HttpCodeException e, Func<Task> retryFunction, string failedMessage)
        {
            // Retry Button
            RetryMessage = failedMessage;

            // Tap To Refresh
            TapToRefreshViewMessage = failedMessage;

            RetryEnabled = e.ShouldRetry;

            if (e.ShouldRetry)
            {
                // Screen to take up whole view
                if (GlobalResources.Instance.CustomerLoginData.JoinedAccountData.Count == 0)
                {
                    TapToRefreshAvailable = true;
                }
                else
                {
                    IsRetryVisible = true;
                    RetryPopupCommand = new Command(
                        async () => await retryFunction()
                    );
                }
            }
            else
            {
                // Always show if list is completely empty
                if (GlobalResources.Instance.CustomerLoginData.JoinedAccountData.Count == 0)
                {
                    TapToRefreshAvailable = true;
                }
                else
                {
                    IsRetryVisible = true;
                }
            }
        }

        /// <summary>
        /// Reports the exception to App Center, then shows the retry popup with the generic error
        /// and retry disabled.
        /// </summary>
        private void HandleRequestException(Exception e)
        {
            IsRetryVisible = true;
            Crashes.TrackError(e);
            RetryEnabled = false;

            RetryMessage = Messages.GenericError;
        }

        /// <summary>
        /// A new command is built on every read. The cast throws InvalidCastException unless
        /// MainPage is a RootMasterDetailPage, whose Detail navigation stack gets the link page.
        /// </summary>
        public ICommand NavigateToLinkNewAccountCommand =>
            new Command(async () =>
                await ((RootMasterDetailPage) Application.Current.MainPage).Detail.Navigation.PushAsync(new LinkAccountPage())
            );

    }
}
