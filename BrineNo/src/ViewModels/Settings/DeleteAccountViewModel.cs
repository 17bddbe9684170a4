/*
 * Backs account deletion. Two populated flags from the view gate DeleteAccountCommand, which also
 * serves as the retry popup command. When online, the command first checks the typed email against
 * the signed-in username, then counts active regular pay agreements for each distinct site. If any
 * exist, it lists them and opens the recurring payments list instead of deleting. Otherwise it
 * deletes the account with the typed credentials, confirms, signs out and resets to the welcome
 * page; a 401 shows an inline error and other failures show the retry popup.
 */
using Microsoft.AppCenter.Crashes;
using BrineNo.Exceptions;
using BrineNo.Resources;
using BrineNo.Resources.Messages;
using BrineNo.RestService;
using BrineNo.RestService.Settings;
using BrineNo.ViewModels.Base;
using BrineNo.Views.Home;
using BrineNo.Views.Login;
using BrineNo.Views.Settings.PayAgreements;
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace BrineNo.ViewModels.Settings
{
    public class DeleteAccountViewModel : BaseViewModel
    {
        private string _currentEmail;
        private string _currentPassword;
        private string _errorMessage;
        private bool _isCurrentEmailPopulated;
        private bool _isCurrentPasswordPopulated;

        public DeleteAccountViewModel()
        {
            PageTitle = Messages.DeleteAccountPageTitle;

            // The button is enabled only when both fields are filled and no request is running.
            DeleteAccountCommand = new Command(async () =>
            {
                await DeleteAccount();
            },
            () => IsCurrentEmailPopulated && IsCurrentPasswordPopulated && !IsBusy);
            // Retrying from the popup runs the whole deletion flow again, including the email
            // check.
            RetryPopupCommand = DeleteAccountCommand;
        }

        public string CurrentEmail
        {
            get => _currentEmail;
            set
            {
                _currentEmail = value;
                OnPropertyChanged(nameof(CurrentEmail));
            }
        }

        public string CurrentPassword
        {
            get => _currentPassword;
            set
            {
                _currentPassword = value;
                OnPropertyChanged(nameof(CurrentPassword));
            }
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set
            {
                _errorMessage = value;
                OnPropertyChanged(nameof(ErrorMessage));
            }
        }

        public bool IsCurrentEmailPopulated
        {
            get => _isCurrentEmailPopulated;

            set
            {
                // Each populated flag re-queries the command's can-execute after it changes, so
                // the button enables once both are true.
                _isCurrentEmailPopulated = value;
                OnPropertyChanged(nameof(IsCurrentEmailPopulated));
                ((Command)DeleteAccountCommand).ChangeCanExecute();
            }
        }

        public bool IsCurrentPasswordPopulated
        {
            get => _isCurrentPasswordPopulated;

            set
            {
                _isCurrentPasswordPopulated = value;
                OnPropertyChanged(nameof(IsCurrentPasswordPopulated));
                ((Command)DeleteAccountCommand).ChangeCanExecute();
            }
        }

        public ICommand DeleteAccountCommand { get; protected set; }

        private async Task DeleteAccount()
        {
            if (GlobalResources.Instance.IsConnected)
            {
                // Any earlier popup is hidden before this attempt.
                IsRetryVisible = false;
                IsBusy = true;

                // E-mail addresses are compared ignoring case, as the server does.
                if (!string.Equals(CurrentEmail, GlobalResources.Instance.Username, StringComparison.OrdinalIgnoreCase))
                {
                    // A mismatch is shown inline; IsBusy is cleared here because the return skips
                    // the reset at the end.
                    ErrorMessage = Messages.DeleteAccountMismatchingEmail;
                    IsBusy = false;
                    return;
                }

                try
                {
                    // User should not be able to delete account while they have an active agreement
                    var agreementCounts = new System.Collections.Generic.Dictionary<string, int>();
                    // Grouping by SiteID and taking the first entry of each group queries each
                    // site once. For example, three joined accounts, two at site A and one at site
                    // B, give two lookups, each using the SiteCustomerID of its group's first
                    // entry.
                    var uniqueSites = GlobalResources.Instance.CustomerLoginData.JoinedAccountData.GroupBy(j => j.SiteID).Select(g => g.First()).ToList();
                    foreach (var site in uniqueSites)
                    {
                        var agreements = await PayAgreementService.GetActiveRegularAgreementCount(site.SiteID, site.SiteCustomerID);
                        if (agreements > 0)
                        {
                            // Keyed by school name; Dictionary.Add throws on a repeated key, and
                            // the general catch below then shows the retry popup.
                            agreementCounts.Add(site.SchoolName, agreements);
                        }
                    }

                    if (agreementCounts.Count > 0)
                    {
                        // For example, 2 agreements at school A and 1 at school B put a total of 3
                        // into the heading, followed by the lines "2 - A" and "1 - B".
                        await Application.Current.MainPage.DisplayAlert(
                        "",
                         string.Format(Messages.DeleteAccountPageActiveAgreements, agreementCounts.Sum(c => c.Value)) + "\n" + string.Join("\n", agreementCounts.Select(c => c.Value + " - " + c.Key)),
                        Messages.MiscOk);
                        // The recurring payments list opens in place of deleting; the account is
                        // left as it was.
                        await ((RootMasterDetailPage)Application.Current.MainPage).Detail.Navigation.PushAsync(new RecurringPaymentsListPage());
                    }
                    else
                    {
                        await UserService.DeleteAccount(CurrentEmail, CurrentPassword);
                        // IsBusy is cleared before the success alert, since the page is replaced
                        // afterwards.
                        IsBusy = false;
                        await Application.Current.MainPage.DisplayAlert(
                            "",
                            Messages.DeleteAccountSuccess,
                            Messages.MiscOk);
                        // Signing out and replacing MainPage leave no page from the deleted
                        // session.
                        RequestHandler.SignOut();
                        Application.Current.MainPage = new Views.Base.TranslucentNavigationPage(new WelcomePage());
                    }
                }
                catch (HttpCodeException hce)
                {
                    // A 401 returns early with an inline message and no popup.
                    if (hce.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        ErrorMessage = Messages.DeleteAccountUnauthorized;
                        IsBusy = false;
                        return;
                    }
                    // Whether the popup offers retry follows the exception's ShouldRetry flag.
                    IsRetryVisible = true;
                    RetryEnabled = hce.ShouldRetry;
                    // With retry enabled the message asks to try again; without it,
                    // DeleteAccountErrorRetry asks to try again later.
                    RetryMessage = hce.ShouldRetry ? Messages.DeleteAccountError : Messages.DeleteAccountErrorRetry;
                }
                catch (Exception e)
                {
                    // Non-HTTP failures are reported and shown without retry.
                    Crashes.TrackError(e);
                    IsRetryVisible = true;
                    RetryEnabled = false;
                    RetryMessage = Messages.DeleteAccountErrorRetry;
                }

                // Reached after the agreements path and after both kinds of caught failure.
                IsBusy = false;
            }
            else
            {
                // Offline, no check or request is made; only the connection popup shows.
                IsFailedConnectionPopUpVisible = true;
            }
        }
    }
}
