/*
 * Backs the forgotten-password page. The command checks for a request already in flight, then the
 * view's e-mail validity, then connectivity. It then asks UserService to send a reset e-mail. On
 * success it shows a confirmation and pops the page. On failure it leaves the page open and sets
 * Error, preferring the server's own message.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.AppCenter.Crashes;
using BrineNo.Exceptions;
using BrineNo.Resources;
using BrineNo.Resources.Messages;
using BrineNo.RestService;
using BrineNo.ViewModels.Base;
using Xamarin.Forms;

namespace BrineNo.ViewModels
{
    public class ForgottenPasswordViewModel : BaseViewModel
    {
        private string _emailAddress;

        public string EmailAddress
        {
            get => _emailAddress;
            set
            {
                _emailAddress = value;
                OnPropertyChanged(nameof(EmailAddress));
            }
        }

        private bool _isEmailAddressValid;

        /// <summary>
        /// This is set by the view's validator. The view model does not check the address text
        /// itself.
        /// </summary>
        public bool IsEmailAddressValid
        {
            get => _isEmailAddressValid;
            set
            {
                _isEmailAddressValid = value;
                OnPropertyChanged(nameof(IsEmailAddressValid));
            }
        }

        private string _error;

        public string Error
        {
            get => _error;
            set
            {
                _error = value;
                OnPropertyChanged(nameof(Error));
            }
        }

        public ICommand ResetPasswordCommand { get; }

        public ForgottenPasswordViewModel()
        {
            ResetPasswordCommand = new Command(async () => await ResetPasswordAsync());
        }

        private async Task ResetPasswordAsync()
        {
            // This is a re-entry guard, so a second tap while a request is running is ignored.
            if (IsBusy)
            {
                return;
            }

            if (!IsEmailAddressValid)
            {
                Error = Messages.ForgottenPasswordPageInvalidEmail;
                return;
            }

            if (!GlobalResources.Instance.IsConnected)
            {
                IsFailedConnectionPopUpVisible = true;
                return;
            }

            IsBusy = true;
            // An earlier error is cleared only once a request actually starts. An invalid address
            // or a lack of connection leaves the new message, or the old one, in place.
            Error = null;
            try
            {
                // Surrounding whitespace is removed before sending. The text that stays in the
                // field is unchanged.
                await UserService.SendPasswordResetEmailAsync(EmailAddress.Trim());
                await Application.Current.MainPage.DisplayAlert(string.Empty, Messages.ForgottenPasswordEmailSent, Messages.AlertOK);
                // The page is popped only after the confirmation dialog is dismissed.
                await Application.Current.MainPage.Navigation.PopAsync();
            }
            catch (HttpCodeException e)
            {
                // The server's message is shown when there is one, and the generic text otherwise.
                Error = e.ErrorMessage ?? Messages.ForgottenPasswordError;
            }
            catch (Exception e)
            {
                Crashes.TrackError(e);
                Error = Messages.ForgottenPasswordError;
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
