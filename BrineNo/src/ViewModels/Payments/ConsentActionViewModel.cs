/*
 * Lets the user give consent on a trip item from a popup view. Initialize copies the item's
 * consent text and notes into bindable properties. The tap command sends the notes to the server,
 * and on success marks the item as consented, broadcasts it under CONSENT_CHANGED and hides the
 * view. Failures show alerts, and retryable HTTP failures offer to send the request again.
 */
using BrineNo.Exceptions;
using BrineNo.Models;
using BrineNo.Resources.Messages;
using BrineNo.RestService;
using BrineNo.ViewModels.Base;
using BrineNo.Views.Base;
using Xamarin.Forms;
using BrineNo.Views.Payments;
using BrineNo.Resources;
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace BrineNo.ViewModels.Payments
{
    public class ConsentActionViewModel : BaseViewModel
    {
        /// <summary>
        /// The popup this view model drives; both the close command and a successful consent hide
        /// it.
        /// </summary>
        private readonly ConsentActionView consentActionView;

        public ConsentActionViewModel(ConsentActionView consentActionView)
        {
            this.consentActionView = consentActionView;
            ProvideConsentTappedCommand = new Command(async () => await ProvideConsentOnTrip(), () => !IsBusy);
            CloseViewCommand = new Command(async () => await consentActionView.HideView());
        }

        #region MEMBERS

        /// <summary>
        /// Raising a change on assignment makes the view rebind to a newly set item.
        /// </summary>
        private TripListItem _tripListItem;
        public TripListItem TripListItem
        {
            get
            {
                return _tripListItem;
            }
            set
            {
                _tripListItem = value;
                OnPropertyChanged("TripListItem");
            }
        }

        private string _consentText;
        public string ConsentText
        {
            get { return _consentText; }
            set
            {
                _consentText = value;
                OnPropertyChanged("ConsentText");
            }
        }

        private string _consentNotes;
        public string ConsentNotes
        {
            get { return _consentNotes; }
            set
            {
                _consentNotes = value;
                OnPropertyChanged("ConsentNotes");
            }
        }

        public ICommand CloseViewCommand { get; protected set; }

        public ICommand ProvideConsentTappedCommand { get; protected set; }

        private async Task ProvideConsentOnTrip()
        {
            if (GlobalResources.Instance.IsConnected)
            {
                IsBusy = true;
                try
                {
                    // The local notes take the entered notes, which the server call sends.
                    TripListItem.ConsentNotes = ConsentNotes;
                    // The result's Data flag tells whether the server accepted the consent.
                    var res = await TripService.ProvideConsentOnTrip(TripListItem.ItemID, ConsentNotes);
                    if (res.Data)
                    {
                        TripListItem.ConsentGiven = true;
                        // The date is the device's local time at confirmation, not a value
                        // returned by the server.
                        TripListItem.ConsentGivenDate = DateTime.Now;

                        // Raised by hand because only the item's own properties changed, so the
                        // setter's notification does not fire.
                        OnPropertyChanged("TripListItem");
                        // Subscribers receive this same item instance, already marked as
                        // consented.
                        MessagingCenter.Send<object, TripListItem>(this, AppConstants.CONSENT_CHANGED, TripListItem);

                        await consentActionView.HideView();
                    }
                    else
                    {
                        // When the server declines, its error message is shown and the view stays
                        // open.
                        await Application.Current.MainPage.DisplayAlert(string.Empty, res.ErrorMessage, Messages.MiscOk);
                    }
                }
                catch (HttpCodeException ex)
                {
                    // If the user chooses retry, the method calls itself; the inner call sets and
                    // clears IsBusy, and then this call's finally clears it again.
                    if (ex.ShouldRetry)
                    {
                        if (await Application.Current.MainPage.DisplayAlert(string.Empty, Messages.ProvideConsentFailed, Messages.RetryRequestLabel, Messages.MiscCancel))
                        {
                            await ProvideConsentOnTrip();
                        }
                    }
                    else
                    {
                        await Application.Current.MainPage.DisplayAlert(string.Empty, Messages.ProvideConsentFailedRetry, Messages.MiscOk);
                    }
                }
                catch (Exception e)
                {
                    // Non-HTTP failures show the generic message and are also reported to App
                    // Center.
                    await Application.Current.MainPage.DisplayAlert(string.Empty, Messages.ProvideConsentFailedRetry, Messages.MiscOk);
                    Microsoft.AppCenter.Crashes.Crashes.TrackError(e);
                    return;
                }
                finally
                {
                    IsBusy = false;
                }
            }
            else
            {
                // Offline, no request is made and IsBusy is left unchanged; both the popup flag
                // and an alert signal the failure.
                IsFailedConnectionPopUpVisible = true;
                await Application.Current.MainPage.DisplayAlert(Messages.NoConnectionErrorTitle, Messages.NoConnectionErrorMessage, Messages.MiscOk);
            }
        }
        
        /// <summary>
        /// Must be called before the consent command runs, since that command reads TripListItem;
        /// the notes start from the item's saved notes.
        /// </summary>
        public void Initialize(TripListItem tripListItem)
        {
            TripListItem = tripListItem;
            ConsentText = tripListItem.ConsentText;
            ConsentNotes = tripListItem.ConsentNotes;
        }
        #endregion
    }
}
