/*
 * Drives the login form. It checks the fields and the connection, then sends the trimmed username
 * and the password to UserService.TryLoginAsync. On success it stores the credentials and hands
 * the user to App.InitializeData. A 401 leads to a second call for the account's lock state, so
 * the message can say locked, warn, or just report bad credentials. Other failures show a generic
 * server error. The reset and register commands push their pages onto the current navigation
 * stack.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.AppCenter.Crashes;
using BrineNo.Exceptions;
using BrineNo.Resources;
using BrineNo.Resources.Messages;
using BrineNo.RestService;
using BrineNo.ViewModels.Base;
using BrineNo.Views.Login;
using Xamarin.Forms;

namespace BrineNo.ViewModels
{
    public class LoginViewModel : BaseViewModel
    {
        private string _username;

        public string Username
        {
            get => _username;
            set
            {
                _username = value;
                OnPropertyChanged(nameof(Username));
            }
        }

        private string _password;

        public string Password
        {
            get => _password;
            set
            {
                _password = value;
                OnPropertyChanged(nameof(Password));
            }
        }

        private string _errorMessage = string.Empty;

        public string ErrorMessage
        {
            get => _errorMessage;
            set
            {
                _errorMessage = value;
                OnPropertyChanged(nameof(ErrorMessage));
            }
        }

        public ICommand LoginCommand { get; }

        public ICommand ResetPasswordCommand { get; }

        public ICommand RegisterCommand { get; }

        public LoginViewModel()
        {
            LoginCommand = new Command(async () => await DoLoginAsync());
            ResetPasswordCommand = new Command(async () => await Application.Current.MainPage.Navigation.PushAsync(new ForgottenPassword()));
            RegisterCommand = new Command(async () => await Application.Current.MainPage.Navigation.PushAsync(new RegisterPage()));
        }

        private async Task DoLoginAsync()
        {
            // Stops a second tap from starting a parallel login while one is pending.
            if (IsBusy)
            {
                return;
            }

            // The username must have non-space text, but any non-empty password passes, including
            // one made only of spaces.
            if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrEmpty(Password))
            {
                ErrorMessage = Messages.LoginPageMissingFields;
                return;
            }

            if (!GlobalResources.Instance.IsConnected)
            {
                IsFailedConnectionPopUpVisible = true;
                return;
            }

            IsBusy = true;
            ErrorMessage = string.Empty;
            // Only the username is trimmed; this value is used for the login, the stored
            // credentials and the lock lookup alike.
            var username = Username.Trim();
            try
            {
                var result = await UserService.TryLoginAsync(username, Password);
                // TryLoginAsync reports success with an empty string; any other string is the
                // message to show.
                if (result == string.Empty)
                {
                    await SecureAccountStorage.StoreCredentials(username, Password);
                    await App.InitializeData(username);
                }
                else
                {
                    ErrorMessage = result;
                }
            }
            catch (HttpCodeException e) when (e.StatusCode == HttpStatusCode.Unauthorized)
            {
                // A 401 means the credentials were refused; the lock lookup decides which of three
                // messages explains it.
                ErrorMessage = await GetLockOutMessageAsync(username);
            }
            catch (HttpCodeException)
            {
                ErrorMessage = Messages.LoginPageServerError;
            }
            catch (Exception e)
            {
                Crashes.TrackError(e);
                ErrorMessage = Messages.LoginPageServerError;
            }
            finally
            {
                // Runs on every path, including after InitializeData or an early error.
                IsBusy = false;
            }
        }

        /// <summary>
        /// Swallows HTTP errors from the lookup, so a failed lookup still yields the plain
        /// invalid-credentials message.
        /// </summary>
        private static async Task<string> GetLockOutMessageAsync(string username)
        {
            try
            {
                var userLockInfo = await UserService.GetUserLockInfoAsync(username);
                // Locked takes precedence over the warning: locked with 5 failed attempts shows
                // the lockout message plus its end time.
                if (userLockInfo != null && userLockInfo.Locked)
                {
                    return Messages.LoginPageUserLockedOut + " " + userLockInfo.LoginLockEnd.ToString();
                }

                // Warns from the third failure on: 3 attempts give the warning with "3" formatted
                // in, 2 give the plain message.
                if (userLockInfo != null && userLockInfo.FailedLoginAttempts > 2)
                {
                    return string.Format(Messages.LoginPageLockOutWarning, userLockInfo.FailedLoginAttempts);
                }
            }
            catch (HttpCodeException)
            {
            }

            return Messages.LoginPageInvalidCredentials;
        }
    }
}
