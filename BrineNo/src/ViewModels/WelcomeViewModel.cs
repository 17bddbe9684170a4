/*
 * Backs the start screen with two commands that push the login or register page onto the main
 * page's navigation stack. Both commands are built once, with no can-execute check, so they are
 * always enabled. The login page is pushed without animation, while the register page uses the
 * default.
 */
using BrineNo.ViewModels.Base;
using BrineNo.Views.Login;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace BrineNo.ViewModels
{
    public class WelcomeViewModel : BaseViewModel
    {
        public WelcomeViewModel()
        {
            ShowLoginCommand = new Command(async () => await ShowLogin());
            ShowRegisterCommand = new Command(async () => await ShowRegister());
        }

        public ICommand ShowLoginCommand { get; protected set; }

        public ICommand ShowRegisterCommand { get; protected set; }

        private async Task ShowLogin()
        {
            await Xamarin.Forms.Application.Current.MainPage.Navigation.PushAsync(new LoginPage(), false);
        }

        private async Task ShowRegister()
        {
            await Xamarin.Forms.Application.Current.MainPage.Navigation.PushAsync(new RegisterPage());
        }
    }
}
