/*
 * Backs the registration form: the name, email, password and link code properties read and write a
 * Registration model held in a field. Separate validity flags are set from outside, and each
 * setter recomputes CanRegister as the AND of all six flags. A change to CanRegister also signals
 * RegisterCommand, so a bound button re-checks whether it can run. DoRegisterAsync first checks
 * connectivity, then calls the user service with the five form values, stores the credentials on
 * success, shows alerts for new or unactivated accounts and finally loads app data for the email.
 * The other commands navigate to the login page or the help pages.
 */
using Microsoft.AppCenter.Crashes;
using BrineNo.Exceptions;
using BrineNo.Models;
using BrineNo.Models.Login;
using BrineNo.Resources;
using BrineNo.Resources.Messages;
using BrineNo.RestService;
using BrineNo.ViewModels.Base;
using BrineNo.Views.Help;
using BrineNo.Views.Login;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace BrineNo.ViewModels
{
    public class RegisterViewModel : BaseViewModel
    {
        public ICommand OpenTermsAndConditionsPage { get; protected set; }

        public ICommand OpenPrivacyPolicyPage { get; protected set; }

        /// <summary>
        /// Form values live here rather than in fields. ConfirmPassword is kept outside it and is
        /// never passed to the registration call.
        /// </summary>
        private readonly Registration registrationModel = new Registration();

        /// <summary>
        /// The validity flags are never computed in this class. They change only through their
        /// setters, which notify CanRegister rather than the flag itself.
        /// </summary>
        private bool _isFirstNameValid;

        private bool _isLastNameValid;

        private bool _isEmailAddressValid;

        private bool _isPasswordValid;

        private string _confirmPassword;

        private bool _isConfirmPasswordValid;

        private bool _isLinkCodeValid;

        private string _errorMessage;

        private bool _canRegister;

        public RegisterViewModel()
        {
            // Password and ConfirmPassword start empty rather than null. The other form values
            // keep whatever the Registration model starts with.
            Password = string.Empty;
            ConfirmPassword = string.Empty;

            // All six flags are still false here, so CanRegister starts false and its change
            // notifications are raised once.
            CheckCanRegister();

            // Both help-page commands report that they cannot run while IsBusy is true.
            OpenTermsAndConditionsPage = new Command(() => OpenTermsAndConditionsPageCommand(), () => !IsBusy);
            OpenPrivacyPolicyPage = new Command(() => OpenPrivacyPolicyPageCommand(), () => !IsBusy);
        }

        public string FirstName
        {
            get
            {
                return registrationModel.FirstName;
            }

            set
            {
                registrationModel.FirstName = value;
                OnPropertyChanged(nameof(FirstName));
            }
        }

        public bool IsFirstNameValid
        {
            get
            {
                return _isFirstNameValid;
            }

            set
            {
                _isFirstNameValid = value;
                CheckCanRegister();
            }
        }

        public string LastName
        {
            get
            {
                return registrationModel.LastName;
            }

            set
            {
                registrationModel.LastName = value;
                OnPropertyChanged(nameof(LastName));
            }
        }

        public bool IsLastNameValid
        {
            get
            {
                return _isLastNameValid;
            }

            set
            {
                _isLastNameValid = value;
                CheckCanRegister();
            }
        }

        public string EmailAddress
        {
            get
            {
                return registrationModel.EmailAddress;
            }

            set
            {
                registrationModel.EmailAddress = value;
                OnPropertyChanged(nameof(EmailAddress));
            }
        }

        public bool IsEmailAddressValid
        {
            get
            {
                return _isEmailAddressValid;
            }

            set
            {
                _isEmailAddressValid = value;
                CheckCanRegister();
            }
        }

        public string Password
        {
            get
            {
                return registrationModel.Password;
            }

            set
            {
                registrationModel.Password = value;
                OnPropertyChanged(nameof(Password));
            }
        }

        public bool IsPasswordValid
        {
            get
            {
                return _isPasswordValid;
            }

            set
            {
                _isPasswordValid = value;
                CheckCanRegister();
            }
        }

        public string ConfirmPassword
        {
            get
            {
                return _confirmPassword;
            }

            set
            {
                _confirmPassword = value;
                OnPropertyChanged(nameof(ConfirmPassword));
            }
        }

        public bool IsConfirmPasswordValid
        {
            get
            {
                return _isConfirmPasswordValid;
            }

            set
            {
                _isConfirmPasswordValid = value;
                CheckCanRegister();
            }
        }

        public string LinkCode
        {
            get
            {
                return registrationModel.LinkCode;
            }

            set
            {
                registrationModel.LinkCode = value;
                OnPropertyChanged(nameof(LinkCode));
            }
        }

        public bool IsLinkCodeValid
        {
            get
            {
                return _isLinkCodeValid;
            }

            set
            {
                _isLinkCodeValid = value;
                CheckCanRegister();
            }
        }

        public string ErrorMessage
        {
            get
            {
                return _errorMessage;
            }

            set
            {
                _errorMessage = value;
                OnPropertyChanged(nameof(ErrorMessage));
            }
        }

        public bool CanRegister
        {
            get
            {
                return _canRegister;
            }

            set
            {
                _canRegister = value;
                // A bound button re-reads RegisterCommand, and so its CanExecute, on this change.
                OnPropertyChanged("CanRegister");
                OnPropertyChanged(nameof(RegisterCommand));
            }
        }

        public ICommand RegisterCommand
        {
            get
            {
                // A new Command is built on every read, so each read evaluates the current state.
                // For example, with all six flags true and IsBusy false the command can run, but a
                // single false flag or a running registration disables it.
                return new Command(async () => await DoRegisterAsync(), () => CanRegister && !IsBusy);
            }
        }

        public ICommand GoToLoginCommand
        {
            get
            {
                // Like RegisterCommand, a new instance is returned on each read.
                return new Command(GoToLogin, () => !IsBusy);
            }
        }

        private async Task DoRegisterAsync()
        {
            // IsBusy is set before the connectivity check. The final reset covers both the offline
            // path and normal completion, but the catch below returns early and so must clear it
            // itself.
            IsBusy = true;
            if (GlobalResources.Instance.IsConnected)
            {
                CustomerRegistrationData result;
                try
                {
                    result = await UserService.TryRegisterWithLinkCodeAsync(FirstName, LastName, EmailAddress, Password, LinkCode);
                }
                catch (Exception e)
                {
                    // HTTP failures are not reported to Crashes. Both kinds of failure show the
                    // same server-error text in ErrorMessage.
                    if (!(e is HttpCodeException))
                    {
                        Crashes.TrackError(e);
                    }
                    ErrorMessage = Messages.LoginPageServerError;
                    IsBusy = false;
                    return;
                }

                // Credentials are stored only when the server reports success, before any alert is
                // shown.
                if (result.IsRegistrationSuccessful)
                {
                    await SecureAccountStorage.StoreCredentials(EmailAddress, Password);

                    if (result.IsNewUser)
                    {
                        // The alert is queued on the main thread and not awaited, so
                        // App.InitializeData below runs without waiting for the user to dismiss
                        // it.
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(Messages.RegisterPageSuccess, string.Format(Messages.RegisterPageNeedEmailVerification, EmailAddress), Messages.AlertOK);
                        });
                    }
                    else
                    {
                        // An existing but unactivated account gets a two-button alert.
                        // DisplayAlert returns true when the first button, "Resend email", is
                        // chosen.
                        if (result.CustomerLoginData.Activated == false)
                        {
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                var answer = await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("", "Your account has not yet been activated. Functionality will be restricted until this is done.", "Resend email", "OK");
                                if (answer)
                                {
                                    try
                                    {
                                        await UserService.SendVerificationEmail(EmailAddress);
                                        await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("", "Activation email has been sent", "OK");
                                    }
                                    catch (HttpCodeException)
                                    {
                                    }
                                    catch (Exception e)
                                    {
                                        Crashes.TrackError(e);
                                    }
                                }
                            });
                        }
                    }

                    try
                    {
                        // This runs for both new and existing users. If it fails, the user sees an
                        // alert but stays on this page.
                        await App.InitializeData(EmailAddress);
                    }
                    catch (HttpCodeException)
                    {
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(string.Empty, Messages.LoginPageServerError, Messages.AlertOK);
                        });
                    }
                    catch (Exception e)
                    {
                        Crashes.TrackError(e);
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(string.Empty, Messages.LoginPageServerError, Messages.AlertOK);
                        });
                    }
                }
                else
                {
                    // When registration is refused, the server's own message is shown and nothing
                    // is stored.
                    ErrorMessage = result.ErrorMessage;
                }
            }
            else
            {
                IsFailedConnectionPopUpVisible = true;
            }
            IsBusy = false;
        }

        private void CheckCanRegister()
        {
            // Example: five flags true and IsLinkCodeValid false gives false. CanRegister is
            // assigned on every call, even when unchanged, so both notifications fire each time.
            CanRegister = IsFirstNameValid
                && IsLastNameValid
                && IsEmailAddressValid
                && IsPasswordValid
                && IsConfirmPasswordValid
                && IsLinkCodeValid;
        }

        private void GoToLogin()
        {
            // The top page is captured before the push, because afterwards the top would be the
            // new login page. Removing it makes the login page replace this one in the stack.
            var currentPage = Xamarin.Forms.Application.Current.MainPage.Navigation.NavigationStack.LastOrDefault();
            // PushAsync is not awaited, so RemovePage runs while the push may still be in
            // progress.
            Xamarin.Forms.Application.Current.MainPage.Navigation.PushAsync(new LoginPage());
            Xamarin.Forms.Application.Current.MainPage.Navigation.RemovePage(currentPage);
        }

        private void OpenPrivacyPolicyPageCommand()
        {
            // The push is not awaited, so the command returns immediately.
            Xamarin.Forms.Application.Current.MainPage.Navigation.PushAsync(new PrivacyPolicyPage());
        }

        private void OpenTermsAndConditionsPageCommand()
        {
            Xamarin.Forms.Application.Current.MainPage.Navigation.PushAsync(new TermsAndConditionsPage());
        }
    }
}
