using System;
using System.Threading.Tasks;
using Microsoft.AppCenter.Crashes;
using BrineNo.Exceptions;
using BrineNo.Resources;
using BrineNo.RestService;
using BrineNo.ViewModels.Base;
using BrineNo.Views.Base;
using BrineNo.Views.Login;
using Xamarin.Forms;

namespace BrineNo.ViewModels.Login
{
    /// <summary>
    /// Start-up work behind the splash page: logs in with stored credentials, else opens Welcome.
    /// A debug build lets the tester choose the server first.
    /// </summary>
    public class SplashScreenViewModel : BaseViewModel
    {
        public SplashScreenViewModel()
        {
#if DEBUG
            Device.BeginInvokeOnMainThread(() => Application.Current.MainPage = new TranslucentNavigationPage(new ServerSelection()));
#else
            Device.BeginInvokeOnMainThread(async () => await StartAsync());
#endif
        }

        public static async Task StartAsync()
        {
            try
            {
                await SecureAccountStorage.MigrateAllAccountsAsync();
                var account = await SecureAccountStorage.GetStoredCredentials();
                if (account != null && await UserService.TryLoginAsync(account.Username, account.Properties[AppConstants.STORAGE_PASSWORD]) == string.Empty)
                {
                    await App.InitializeData(account.Username);
                    return;
                }
            }
            catch (HttpCodeException)
            {
            }
            catch (Exception e)
            {
                Crashes.TrackError(e);
            }

            Device.BeginInvokeOnMainThread(() => Application.Current.MainPage = new TranslucentNavigationPage(new WelcomePage()));
        }
    }
}
