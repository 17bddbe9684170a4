/*
 * Drives the address-editing screen on top of NameAndAddressViewModel. SaveCommand checks
 * connectivity, marks the view busy, hides any earlier retry popup and runs the inherited
 * UpdateAddress. The overrides here supply this screen's responses: returning to the previous page
 * on success, and a retry popup on an HTTP failure or on any other exception.
 */
using Microsoft.AppCenter.Crashes;
using BrineNo.Exceptions;
using BrineNo.Resources;
using BrineNo.Resources.Messages;
using BrineNo.ViewModels.Base;
using BrineNo.Views.Home;
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace BrineNo.ViewModels.Settings
{
    public class AddressViewModel : NameAndAddressViewModel
    {
        public AddressViewModel()
        {
            PageTitle = Messages.AddressPageTitle;
            SaveCommand = new Command(async () => await DoSaveAddress());
        }

        public ICommand SaveCommand { get; protected set; }

        public override void HandleAddressUpdateFailure(HttpCodeException e)
        {
            // The popup is always shown. Retry is enabled only when the exception says to retry,
            // and that retry calls UpdateAddress directly, skipping DoSaveAddress's connectivity
            // check and busy flag.
            IsRetryVisible = true;
            RetryMessage = Messages.AddressPageRetry;
            if (e.ShouldRetry)
            {
                RetryPopupCommand = new Command(async () => await UpdateAddress());
                RetryEnabled = true;
            }
            else
            {
                RetryEnabled = false;
            }
        }

        public override void HandleCallException(Exception e)
        {
            // Unexpected errors are reported to Crashes and show a generic message with retry
            // disabled.
            Crashes.TrackError(e);
            IsRetryVisible = true;
            RetryEnabled = false;
            RetryMessage = Messages.GenericError;
        }

        public override async Task HandleAddressUpdateSuccess()
        {
            // MainPage must be a RootMasterDetailPage for this cast. The pop happens on its Detail
            // navigation stack.
            await ((RootMasterDetailPage)App.Current.MainPage).Detail.Navigation.PopAsync();
        }

        private async Task DoSaveAddress()
        {
            // When offline, only the connection popup is shown, and IsBusy and the retry state are
            // left untouched.
            if (GlobalResources.Instance.IsConnected)
            {
                IsBusy = true;
                IsRetryVisible = false;
                await UpdateAddress();
                IsBusy = false;
            }
            else
            {
                IsFailedConnectionPopUpVisible = true;
            }
        }
    }
}
