/*
 * Lets a debug build choose which server the app talks to. A preset choice becomes an https host
 * name, and "CUSTOM" uses the URL the tester typed. The URL is checked for form and installed
 * through RequestHandler.setOverrideFullServerLocation, then pinged anonymously. Any HTTP answer
 * counts as reachable and passes control to SplashScreenViewModel.StartAsync for the normal
 * start-up. Any other failure shows the connection popup and gives the controls back.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using BrineNo.Exceptions;
using BrineNo.Resources.Messages;
using BrineNo.RestService;
using BrineNo.ViewModels.Base;
using Xamarin.Forms;

namespace BrineNo.ViewModels.Login
{
    /// <summary>
    /// Debug-only server choice: points RequestHandler at the chosen server, checks it answers,
    /// then goes on with the start.
    /// </summary>
    public class ServerSelectionViewModel : BaseViewModel
    {
        private string _customUrl;

        public string CustomUrl
        {
            get => _customUrl;
            set
            {
                _customUrl = value;
                OnPropertyChanged(nameof(CustomUrl));
            }
        }

        private bool _isEnabled = true;

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                _isEnabled = value;
                OnPropertyChanged(nameof(IsEnabled));
            }
        }

        public ICommand PopulateServerChoiceCommand { get; }

        public ServerSelectionViewModel()
        {
            PageTitle = Messages.ServerSelectionTitle;
            PopulateServerChoiceCommand = new Command<string>(async (choice) => await ChooseServerAsync(choice));
        }

        private async Task ChooseServerAsync(string choice)
        {
            var url = choice == "CUSTOM" ? CustomUrl?.Trim().TrimEnd('/') : "https://" + choice.ToLowerInvariant() + ".m.brineno.example";
            if (string.IsNullOrEmpty(url) || !Uri.IsWellFormedUriString(url, UriKind.Absolute))
            {
                IsFailedConnectionPopUpVisible = true;
                return;
            }

            IsBusy = true;
            IsEnabled = false;
            // Set before the ping, so the ping itself goes to the chosen server.
            RequestHandler.setOverrideFullServerLocation(url);
            try
            {
                // Any HTTP answer, even 401 without credentials, shows the server is there.
                await new RequestHandler().SendRequestAsync<object>(url: "/GatewayWebapp/data/mobile/ping", isAnon: true);
            }
            catch (HttpCodeException)
            {
            }
            catch (Exception)
            {
                // Only this path restores IsEnabled and IsBusy, so the tester can pick again.
                IsFailedConnectionPopUpVisible = true;
                IsBusy = false;
                IsEnabled = true;
                return;
            }

            await SplashScreenViewModel.StartAsync();
        }
    }
}
