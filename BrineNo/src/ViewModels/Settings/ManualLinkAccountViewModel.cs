/*
 * Checks a link code the user typed by asking SiteAccountService for the site account it belongs
 * to. On success it asks the owning ManualLinkAccountView to move to its next step with the
 * result. Every problem is shown through ErrorMessage on the view with retry disabled, instead of
 * through a retry popup. This covers an unknown code, an error message in the response, an HTTP
 * failure and an exception. IsBusy is set before the call and cleared by the last callback of
 * SafeCallHttpFunction.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.AppCenter.Crashes;
using BrineNo.Exceptions;
using BrineNo.Models.User;
using BrineNo.Resources;
using BrineNo.Resources.Messages;
using BrineNo.RestService;
using BrineNo.Views.Settings;
using BrineNo.RestService.Settings;
using BrineNo.Utility;
using BrineNo.ViewModels.Base;
using Xamarin.Forms;

namespace BrineNo.ViewModels.Settings
{
    internal class ManualLinkAccountViewModel : BaseViewModel
    {
        public ICommand CloseViewCommand { get; protected set; }

        /// <summary>
        /// The view passed to the constructor; it is used to close the view and to advance the
        /// flow.
        /// </summary>
        private readonly ManualLinkAccountView manualLinkAccountView;

        private string _linkCode;

        public string LinkCode
        {
            get => _linkCode;
            set
            {
                _linkCode = value;
                OnPropertyChanged(nameof(LinkCode));
            }
        }

        private bool _isLinkCodeValid;

        public bool IsLinkCodeValid
        {
            get => _isLinkCodeValid;
            set
            {
                _isLinkCodeValid = value;
                OnPropertyChanged(nameof(IsLinkCodeValid));
            }
        }

        private string _errorMessage;

        public string ErrorMessage
        {
            get => _errorMessage;
            set
            {
                _errorMessage = value;
                OnPropertyChanged(nameof(ErrorMessage));
            }
        }

        public ManualLinkAccountViewModel(ManualLinkAccountView manualLinkAccountView)
        {
            this.manualLinkAccountView = manualLinkAccountView;
            CloseViewCommand = new Command(
                async () => await manualLinkAccountView.HideView()
            );
        }

        /// <summary>
        /// A new command is built on every read, and its can-execute reads IsBusy.
        /// </summary>
        public ICommand CheckManualLinkAccountCodeCommand => new Command(
                async () => await CheckManualLinkAccountCodeAsync(),
                () => !IsBusy
        );

        private async Task CheckManualLinkAccountCodeAsync()
        {
            // A second tap while a check runs does nothing, as the bound button may still be enabled.
            if (IsBusy)
                return;

            if (GlobalResources.Instance.IsConnected)
            {
                IsBusy = true;
                IsRetryVisible = false;
                // Clears the previous error so it does not stay on screen while the new code is
                // checked.
                ErrorMessage = null;
                await SafeHttpSender.SafeCallHttpFunction(
                    GetAccountInfoFromLinkCodeAsync,
                    HandleRequestHttpFailure,
                    HandleRequestException,
                    () => IsFailedConnectionPopUpVisible = true,
                    () => IsBusy = false
                );
            }
            else
            {
                IsFailedConnectionPopUpVisible = true;
            }
        }

        /// <summary>
        /// ShouldRetry is ignored here, so any HTTP failure shows the generic error inline.
        /// </summary>
        private void HandleRequestHttpFailure(HttpCodeException e)
        {
            RetryEnabled = false;
            IsRetryVisible = false;

            ErrorMessage = Messages.GenericError;
        }

        private void HandleRequestException(Exception e)
        {
            IsRetryVisible = false;
            Crashes.TrackError(e);

            ErrorMessage = Messages.GenericError;
            RetryEnabled = false;
        }

        /// <summary>
        /// A null result means the code matched nothing. A non-blank ErrorMessage in the response
        /// is translated, with the generic error passed in, and stops the flow. Otherwise
        /// result.Data and the code go to the view's NextView.
        /// </summary>
        private async Task GetAccountInfoFromLinkCodeAsync()
        {
            var result = await SiteAccountService.GetSiteAccountInfoFromLinkCodeAsync(LinkCode);

            if (result == null)
            {
                ErrorMessage = Messages.ManualLinkAccountViewInvalidLinkCode;
                return;
            }

            // Check for any errors
            if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
            {
                ErrorMessage = result.GetTranslatedErrorMessage(Messages.GenericError);
                return;
            }

            // Navigate to next flow
            await manualLinkAccountView.NextView(result.Data, LinkCode, null);
        }
    }
}
