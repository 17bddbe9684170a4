/*
 * Drives a change-of-email screen. The view sets three text fields and three validity flags, and
 * each flag setter recomputes CanProceed, which gates ChangeEmailCommand. When online, the command
 * asks the user service to change the email for the stored username, signs in again with the new
 * address, stores the credentials and reloads app data. If that new sign-in fails, the user is
 * signed out and sent to the welcome page. Failures of the change call fill the base class's retry
 * popup fields, and a separate command asks the server to send a verification email to the current
 * username.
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
using BrineNo.RestService.Settings;
using BrineNo.ViewModels.Base;
using Xamarin.Forms;

namespace BrineNo.ViewModels.Settings
{
    public class ChangeEmailAddressViewModel : BaseViewModel
    {
        private string _newEmail;

        public string NewEmail
        {
            get => _newEmail;
            set
            {
                _newEmail = value;
                OnPropertyChanged(nameof(NewEmail));
            }
        }

        /// <summary>
        /// Set by the view's validation; like the other two validity flags, its setter re-evaluates
        /// CanProceed rather than raising its own change notice.
        /// </summary>
        private bool _isNewEmailValid;

        public bool IsNewEmailValid
        {
            get => _isNewEmailValid;
            set
            {
                _isNewEmailValid = value;
                CheckCanProceed();
            }
        }

        private string _confirmNewEmail;

        public string ConfirmNewEmail
        {
            get => _confirmNewEmail;
            set
            {
                _confirmNewEmail = value;
                OnPropertyChanged(nameof(ConfirmNewEmail));
            }
        }

        private bool _isConfirmNewEmailValid;

        public bool IsConfirmNewEmailValid
        {
            get => _isConfirmNewEmailValid;
            set
            {
                _isConfirmNewEmailValid = value;
                CheckCanProceed();
            }
        }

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

        public ICommand ChangeEmailCommand { get; protected set; }

        public ICommand SendActivationEmailCommand { get; protected set; }

        /// <summary>
        /// The text fields start empty rather than null, so the service calls get strings even if
        /// the user never typed.
        /// </summary>
        public ChangeEmailAddressViewModel()
        {
            PageTitle = Messages.ChangeEmailAddressPageTitle;
            NewEmail = "";
            ConfirmNewEmail = "";
            CurrentPassword = "";

            // The can-execute delegate reads CanProceed; CheckCanProceed calls ChangeCanExecute so
            // a bound button re-queries it.
            ChangeEmailCommand = new Command(async () =>
            {
                await DoChangeEmailAddress();
            }, () => CanProceed);

            SendActivationEmailCommand = new Command(async () =>
            {
                await DoSendActivationEmail();
            });
        }

        private async Task DoChangeEmailAddress()
        {
            // Hides any retry popup left from an earlier attempt before the connection check.
            IsRetryVisible = false;

            if (GlobalResources.Instance.IsConnected)
            {
                IsBusy = true;
                IsRetryVisible = false;
                // Stays false on any exception, so the sign-in stage below is skipped after a
                // failed change.
                var changed = false;

                try
                {
                    // The new email goes in the third argument with an empty fourth;
                    // ChangePasswordViewModel calls the same method the other way round. The
                    // returned boolean decides whether the sign-in stage runs.
                    changed = await UserService.ChangeUsernameOrPasswordAsync(GlobalResources.Instance.Username, CurrentPassword, NewEmail, "");
                }
                catch (HttpCodeException hce)
                {
                    // Passing the exception lets HandleEmailChangeFailure pick the unauthorized
                    // message.
                    HandleEmailChangeFailure(hce);
                }
                catch (Exception e)
                {
                    Crashes.TrackError(e);
                    HandleEmailChangeFailure();
                }

                if (changed)
                {
                    // We need to re-authenticate the user to refresh data using the new email.
                    try
                    {
                        var loginResponse = await UserService.TryLoginAsync(NewEmail, CurrentPassword);

                        // Only an empty response string leads on to storing credentials and
                        // loading data; any other text is handled as a failed sign-in.
                        if (loginResponse == "")
                        {
                            // Stores the new email together with the current password, then loads
                            // data for the new address.
                            await SecureAccountStorage.StoreCredentials(NewEmail, CurrentPassword);

                            await App.InitializeData(NewEmail);
                        }
                        else
                        {
                            HandleReauthenticationFailure();
                        }
                    }
                    catch (HttpCodeException)
                    {
                        HandleReauthenticationFailure();
                    }
                    catch (Exception e)
                    {
                        Crashes.TrackError(e);
                        HandleReauthenticationFailure();
                    }
                }

                // Reached after both stages, because each stage catches every exception itself.
                IsBusy = false;
            }
            else
            {
                // Offline, nothing is sent and IsBusy is never set; only the connection popup
                // shows.
                IsFailedConnectionPopUpVisible = true;
            }
        }

        /// <summary>
        /// A 401 shows the auth message with retry disabled and leaves RetryPopupCommand as it was.
        /// Any other status, or no exception at all, shows the generic message and makes retry
        /// rerun ChangeEmailCommand.
        /// </summary>
        private void HandleEmailChangeFailure(HttpCodeException httpCodeException = null)
        {
            IsRetryVisible = true;

            if (httpCodeException != null)
            {
                if (httpCodeException.StatusCode == HttpStatusCode.Unauthorized)
                {
                    RetryMessage = Messages.ChangeEmailAddressPageUpdateFailureAuth;
                    RetryEnabled = false;
                    return;
                }
            }

            RetryMessage = Messages.ChangeEmailAddressPageUpdateFailure;
            RetryEnabled = true;
            RetryPopupCommand = ChangeEmailCommand;
        }

        /// <summary>
        /// Retry from this popup reruns SendActivationEmailCommand.
        /// </summary>
        private void HandleSendVerificationEmailFailure()
        {
            IsRetryVisible = true;
            RetryMessage = Messages.ChangeEmailAddressSendEmailFailure;
            RetryEnabled = true;
            RetryPopupCommand = SendActivationEmailCommand;
        }

        /// <summary>
        /// Replacing MainPage with a new welcome page discards the current master-detail page and
        /// its navigation stack.
        /// </summary>
        private void HandleReauthenticationFailure()
        {
            RequestHandler.SignOut();
            Application.Current.MainPage = new Views.Base.TranslucentNavigationPage(new Views.Login.WelcomePage());
        }

        /// <summary>
        /// The finally block clears IsBusy on each of the three return paths.
        /// </summary>
        private async Task DoSendActivationEmail()
        {
            IsBusy = true;
            try
            {
                await UserService.SendVerificationEmail(GlobalResources.Instance.Username);
                // The confirmation alert appears only when the send call returns without an
                // exception.
                await Application.Current.MainPage.DisplayAlert("", Messages.ChangeEmailAddressEmailSent, Messages.MiscOk);
                return;
            }
            catch (HttpCodeException)
            {
                HandleSendVerificationEmailFailure();
                return;
            }
            catch (Exception e)
            {
                Crashes.TrackError(e);
                HandleSendVerificationEmailFailure();
                return;
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void CheckCanProceed()
        {
            // For example, with both email flags true and the password flag false, CanProceed is
            // false and the button stays disabled. The null-conditional call covers a flag set
            // before the constructor has created the command.
            CanProceed = !IsBusy && IsNewEmailValid && IsConfirmNewEmailValid && IsCurrentPasswordValid;
            (ChangeEmailCommand as Command)?.ChangeCanExecute();
        }
    }
}
