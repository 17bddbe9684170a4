/*
 * Drives a change-password screen. Three validity flags each recompute CanProceed and raise a
 * change notice for ChangePasswordCommand, whose can-execute test also checks IsBusy. Running the
 * command sends the change for the stored username, stores the new password in secure storage and
 * pops back from the detail page. A 401 triggers a lock-info lookup that chooses between a
 * lock-out message (after signing out), a warning about failed attempts and an access-denied
 * message. Other errors show a server-error message in the retry popup.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using BrineNo.Exceptions;
using BrineNo.Models.Login;
using BrineNo.Resources;
using BrineNo.Resources.Messages;
using BrineNo.RestService;
using BrineNo.ViewModels.Base;
using BrineNo.Views.Home;
using Xamarin.Forms;

namespace BrineNo.ViewModels.Settings
{
    public class ChangePasswordViewModel : BaseViewModel
    {
        private string _currentPassword;

        public string CurrentPassword
        {
            get => _currentPassword;
            set
            {
                _currentPassword = value;
                OnPropertyChanged(nameof(CurrentPassword));
            }
        }

        private bool _isCurrentPasswordValid;

        public bool IsCurrentPasswordValid
        {
            get => _isCurrentPasswordValid;
            set
            {
                _isCurrentPasswordValid = value;
                CheckCanProceed();
            }
        }

        private string _newPassword;

        public string NewPassword
        {
            get => _newPassword;
            set
            {
                _newPassword = value;
                OnPropertyChanged(nameof(NewPassword));
            }
        }

        private bool _isNewPasswordValid;

        public bool IsNewPasswordValid
        {
            get => _isNewPasswordValid;
            set
            {
                _isNewPasswordValid = value;
                CheckCanProceed();
            }
        }

        private string _confirmPassword;

        public string ConfirmPassword
        {
            get => _confirmPassword;
            set
            {
                _confirmPassword = value;
                OnPropertyChanged(nameof(ConfirmPassword));
            }
        }

        private bool _isConfirmPasswordValid;

        public bool IsConfirmPasswordValid
        {
            get => _isConfirmPasswordValid;
            set
            {
                _isConfirmPasswordValid = value;
                CheckCanProceed();
            }
        }

        private bool _canProceed;

        public bool CanProceed
        {
            get => _canProceed;
            set
            {
                _canProceed = value;
                OnPropertyChanged(nameof(CanProceed));
            }
        }

        /// <summary>
        /// The text fields start empty rather than null.
        /// </summary>
        public ChangePasswordViewModel()
        {
            PageTitle = Messages.ChangePasswordPageTitle;
            CurrentPassword = "";
            NewPassword = "";
            ConfirmPassword = "";
        }

        /// <summary>
        /// Expression-bodied, so each read of the property returns a new Command; CheckCanProceed
        /// makes a bound button read it again.
        /// </summary>
        public ICommand ChangePasswordCommand => new Command(async () =>
        {
            await DoChangePasswordAsync();
        }, () =>
        {
            return CanProceed && !IsBusy;
        });

        private async Task DoChangePasswordAsync()
        {
            IsBusy = true;
            IsRetryVisible = false;

            try
            {
                // Same service method as the email change, with the new password in the fourth
                // argument and an empty third.
                await UserService.ChangeUsernameOrPasswordAsync(GlobalResources.Instance.Username, CurrentPassword, "", NewPassword);
                // The stored password is the one the next automatic sign-in uses.
                await SecureAccountStorage.StoreCredentials(GlobalResources.Instance.Username, NewPassword);

                // Assumes MainPage is the RootMasterDetailPage and pops its detail stack back to
                // the previous page.
                await ((RootMasterDetailPage) Application.Current.MainPage).Detail.Navigation.PopAsync();
            }
            catch (HttpCodeException exception)
            {
                await HandleInvalidHttpCode(exception);
            }
            catch (Exception exception)
            {
                // Non-HTTP failures are reported to App Center and shown as a server error.
                IsRetryVisible = true;
                Crashes.TrackError(exception);
                RetryMessage = Messages.ChangePasswordPageServerError;
            }
            finally
            {
                // Clears IsBusy after success, an HTTP failure or any other failure alike.
                IsBusy = false;
            }
        }

        /// <summary>
        /// Chooses the retry popup text from the status code, and on a 401 from the account's lock
        /// state; the popup is shown on every path.
        /// </summary>
        private async Task HandleInvalidHttpCode(HttpCodeException e)
        {
            if (e.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                // Text left from an earlier failure must not stand in for this one.
                RetryMessage = null;
                try
                {
                    // Task.Run starts the lock-info lookup on the thread pool and awaits its
                    // result.
                    var userLockInfo = await Task.Run(() => UserService.GetUserLockInfoAsync(GlobalResources.Instance.Username));
                    // A locked account takes priority: the user is signed out and the lock end
                    // time, formatted by ToString, is appended to the message.
                    if (userLockInfo != null && userLockInfo.Locked)
                    {
                        RequestHandler.SignOut();
                        RetryMessage = Messages.LoginPageUserLockedOut + " " + userLockInfo.LoginLockEnd.ToString();
                    }
                    else if (userLockInfo != null && userLockInfo.FailedLoginAttempts > 2)
                    {
                        // For example, 3 failed attempts pass the greater-than-2 test and are
                        // formatted into the warning; 2 or fewer leave RetryMessage null.
                        RetryMessage = string.Format(Messages.LoginPageLockOutWarning, userLockInfo.FailedLoginAttempts);
                    }
                }
                catch (HttpCodeException)
                {

                }
                catch (Exception getUserLockException)
                {
                    // Lookup errors other than HTTP ones are reported; both kinds of lookup error
                    // fall through to the access-denied message.
                    Crashes.TrackError(getUserLockException);
                }

                // Without a lock-out message above, the access-denied message is shown.
                if (string.IsNullOrEmpty(RetryMessage))
                {
                    RetryMessage = Messages.ChangePasswordPageAccessDenied;
                }
            }
            else
            {
                RetryMessage = Messages.ChangePasswordPageServerError;
            }

            IsRetryVisible = true;
        }

        private void CheckCanProceed()
        {
            // For example, with all three flags true but IsBusy true, CanProceed is false.
            CanProceed = !IsBusy && IsCurrentPasswordValid && IsNewPasswordValid && IsConfirmPasswordValid;
            // The change notice makes a binding read the property again and get a command built
            // with the current state.
            OnPropertyChanged(nameof(ChangePasswordCommand));
        }
    }
}
