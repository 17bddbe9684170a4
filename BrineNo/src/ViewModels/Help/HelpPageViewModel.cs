/*
 * Loads the help links for the Help page each time it appears, and again when the tap-to-refresh
 * view is tapped. The call goes through SafeHttpSender with separate handlers for HTTP error
 * codes, other exceptions and failed connections. Each error handler turns on the tap-to-refresh
 * view with a retry message, and a successful load turns it off and replaces Links.
 */
using Microsoft.AppCenter.Crashes;
using BrineNo.Exceptions;
using BrineNo.Models;
using BrineNo.Resources.Messages;
using BrineNo.RestService;
using BrineNo.Utility;
using BrineNo.ViewModels.Base;
using BrineNo.Views.Base;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace BrineNo.ViewModels.Help
{
    class HelpPageViewModel : BaseViewModel
    {
        private ObservableCollection<BRINENOAppHelpLinks> _links;
        public ObservableCollection<BRINENOAppHelpLinks> Links
        {
            get => _links;
            set
            {
                _links = value;
                OnPropertyChanged(nameof(Links));
            }
        }

        public HelpPageViewModel()
        {
            PageTitle = Messages.MenuHelp;

            TapToRefreshViewCommand = new Command(async () => await LoadLinks());
        }

        protected override async void OnAppearing()
        {
            await LoadLinks();
        }


        private async Task LoadLinks()
        {
            
            // Arguments in order: the fetch, the HTTP code handler, the general exception handler,
            // the connection-failure action, and an action that does nothing.
            var links = await SafeHttpSender.SafeCallHttpFunction(
                HelpService.GetHelpLinks,
                HandleHttpCallFailure,
                HandleCallException,
                () => IsFailedConnectionPopUpVisible = true,
                () => { });
            // On a null result the previous list and the refresh state stay as they were.
            if (links == null) return;

            TapToRefreshAvailable = false;

            ObservableCollection<BRINENOAppHelpLinks> collection = new ObservableCollection<BRINENOAppHelpLinks>();

            foreach (var link in links)
            {
                collection.Add(link);
            }

            // Replacing the whole collection raises one property change for the binding instead of
            // one collection event per added link.
            Links = collection;

        }

        public void HandleHttpCallFailure(HttpCodeException e)
        {
            TapToRefreshAvailable = true;
            // Retry is offered only when the HTTP exception allows it; unexpected exceptions below
            // always enable it.
            RetryEnabled = e.ShouldRetry;
            TapToRefreshViewMessage = Messages.HelpListRetry;
        }

        public void HandleCallException(Exception e)
        {
            Crashes.TrackError(e);
            TapToRefreshViewMessage = Messages.HelpListRetry;
            TapToRefreshAvailable = true;
            RetryEnabled = true;
        }


    }
}
