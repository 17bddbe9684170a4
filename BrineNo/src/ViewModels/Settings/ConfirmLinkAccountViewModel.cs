/*
 * Backs the confirmation step of account linking. The owning view calls Initialize with the site
 * name, account, link code and an optional command, and the user then confirms or cancels.
 * Confirming, when online, hands the link call to SafeHttpSender together with an HTTP failure
 * handler, an exception handler, a delegate that shows the connection popup and one that clears
 * IsBusy. A successful link pops the detail page, and the response's error code sets
 * InvalidLinkCode and ErrorMessage. Cancelling gives the stored command back to the view's
 * PreviousView.
 */
using BrineNo.Exceptions;
using BrineNo.Models.Login;
using BrineNo.Models.User;
using BrineNo.Resources;
using BrineNo.Resources.Messages;
using BrineNo.RestService;
using BrineNo.Utility;
using BrineNo.ViewModels.Base;
using BrineNo.Views.Home;
using BrineNo.Views.Login;
using BrineNo.Views.Settings;
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace BrineNo.ViewModels.Settings
{
    class ConfirmLinkAccountViewModel : BaseViewModel
    {
        /// <summary>
        /// Keeps the view so that cancelling can ask it to go back.
        /// </summary>
        public ConfirmLinkAccountViewModel(ConfirmLinkAccountView view)
        {
            PageTitle = Messages.LinkAccountPageTitle;
            _view = view;
        }

        /// <summary>
        /// Called each time the view is reused; resets the error state from any earlier attempt.
        /// tryAgainCommand is passed back on cancel so the previous view can restart with it.
        /// </summary>
        public void Initialize(string siteName, BasicAccountResponse accountResponse, string linkCode, ICommand tryAgainCommand = null)
        {
            SiteName = siteName;
            UserInfo = accountResponse;
            LinkCode = linkCode;
            InvalidLinkCode = false;
            ErrorMessage = "";
            _tryAgainCommand = tryAgainCommand;
        }

        /// <summary>
        /// Each read builds a new Command; both commands can run only while IsBusy is false.
        /// </summary>
        public ICommand LinkAccountCommand => new Command(
            async () => await DoLinkAccountAsync(),
            () => !IsBusy);

        public ICommand CancelConfirmationCommand => new Command(
            async () => await CancelRequest(),
            () => !IsBusy);

        private async Task DoLinkAccountAsync()
        {
            if (GlobalResources.Instance.IsConnected)
            {
                // Errors from an earlier attempt are cleared before the new request.
                IsBusy = true;
                IsRetryVisible = false;
                ErrorMessage = "";

                await SafeHttpSender.SafeCallHttpFunction(
                    DoLinkAccountCall,
                    HandleRequestHttpFailure,
                    HandleRequestException,
                    () =>
                    {
                        IsFailedConnectionPopUpVisible = true;
                    },
                    () => { IsBusy = false; }
                );
            }
            else
            {
                IsFailedConnectionPopUpVisible = true;
            }
        }


        /// <summary>
        /// Reports the exception to App Center and shows the generic error.
        /// </summary>
        private void HandleRequestException(Exception e)
        {
            IsRetryVisible = true;
            Microsoft.AppCenter.Crashes.Crashes.TrackError(e);
            ErrorMessage = Messages.GenericError;
        }

        /// <summary>
        /// HTTP failures are not reported; they only show the generic error.
        /// </summary>
        private void HandleRequestHttpFailure(HttpCodeException e)
        {
            IsRetryVisible = true;
            ErrorMessage = Messages.GenericError;
        }

        private async Task DoLinkAccountCall()
        {
            var response = await UserService.LinkAccountAsync(LinkCode);

            // A true Data value means the link succeeded, and the confirmation page is popped.
            if (response.Data)
            {
                await ((RootMasterDetailPage)Application.Current.MainPage).Detail.Navigation.PopAsync();
            }

            // Runs after a success as well. Equals is called on the literal, so a null
            // ErrorMessage yields false rather than throwing, and only an exact, case-sensitive
            // match sets the flag.
            InvalidLinkCode = "ErrorCustomerInvalidLinkCode".Equals(response.ErrorMessage);
            // GenericError is passed as the fallback text for the translation.
            ErrorMessage = response.GetTranslatedErrorMessage(Messages.GenericError);
        }

        private async Task CancelRequest()
        {
            // Passes the stored command back to the view, or null when Initialize was given none.
            await _view.PreviousView(_tryAgainCommand);
        }

        private readonly ConfirmLinkAccountView _view;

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

        private bool _invalidLinkCode;
        public bool InvalidLinkCode
        {
            get => _invalidLinkCode;
            set
            {
                _invalidLinkCode = value;
                OnPropertyChanged(nameof(InvalidLinkCode));
            }
        }

        private BasicAccountResponse _userInfo;
        /// <summary>
        /// The account being linked; the view shows its full name.
        /// </summary>
        public BasicAccountResponse UserInfo
        {
            get => _userInfo;
            set
            {
                _userInfo = value;
                OnPropertyChanged(nameof(UserInfo));
            }
        }

        private string _siteName;
        public string SiteName
        {
            get => _siteName;
            set
            {
                _siteName = value;
                OnPropertyChanged(nameof(SiteName));
            }
        }

        private ICommand _tryAgainCommand;
    }
}
