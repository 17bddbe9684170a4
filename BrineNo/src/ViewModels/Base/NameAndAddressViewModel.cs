/*
 * Shared logic for editing the parent's name and postal address. On first appearance, Initialize
 * starts a background load of the country list and the stored details. A load failure sets up a
 * retry popup that reloads everything. Subclasses call UpdateAddress to save. The three virtual
 * handlers report success, error responses and unexpected exceptions. The address fields are bound
 * through the Address object itself, and SelectedCountry writes its code into that object. The six
 * validity flags are set by the view's validators, and each one re-raises CanProceed.
 */
using Microsoft.AppCenter.Crashes;
using BrineNo.Exceptions;
using BrineNo.Models;
using BrineNo.Models.Payments;
using BrineNo.Models.User;
using BrineNo.Resources;
using BrineNo.Resources.Messages;
using BrineNo.RestService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace BrineNo.ViewModels.Base
{
    /// <summary>
    /// Base of the view models behind the NameAndAddress view (settings address page and checkout
    /// address page). The saved name and address load on first appearance; UpdateAddress saves
    /// them and reports the outcome through the three virtual handlers.
    /// </summary>
    public class NameAndAddressViewModel : BaseViewModel
    {
        private string _title;
        private string _firstName;
        private string _lastName;
        /// <summary>
        /// Both fields start as empty objects, so that bindings to Address.* and the country list
        /// have a target before the load completes.
        /// </summary>
        private Address _address = new Address();
        private IList<Country> _countries = new List<Country>();
        private Country _selectedCountry;
        private bool _isFirstNameValid;
        private bool _isLastNameValid;
        private bool _isAddressLine1Valid;
        private bool _isCityValid;
        private bool _isPostcodeValid;
        private bool _isCountryValid;

        protected override void Initialize()
        {
            base.Initialize();
            // The load is started without being awaited. Initialize returns at once, so
            // OnAppearing marks Initialized before any data has arrived.
            Task.Run(async () => await LoadNameAndAddress());
        }

        private async Task LoadNameAndAddress()
        {
            // When offline, the method returns before IsBusy is raised and without setting up a
            // retry.
            if (!GlobalResources.Instance.IsConnected)
            {
                IsFailedConnectionPopUpVisible = true;
                return;
            }

            IsBusy = true;
            IsRetryVisible = false;
            try
            {
                // A null country list becomes an empty one, so the FirstOrDefault below always has
                // a list to search.
                Countries = await NameAndAddressService.GetCountriesAsync() ?? new List<Country>();
                var details = await NameAndAddressService.GetNameAndAddressAsync(GlobalResources.Instance.Username);

                Title = details?.UserInfo?.Title;
                FirstName = details?.UserInfo?.FirstName;
                LastName = details?.UserInfo?.LastName;
                // Address must be assigned before SelectedCountry, because that setter writes the
                // country code into the current Address.
                Address = details?.Address ?? new Address();
                // If the saved code is not in the list, this gives null, and the SelectedCountry
                // setter then writes null into Address.Country.
                SelectedCountry = Countries.FirstOrDefault(c => c.Code == Address.Country);
            }
            catch (Exception e)
            {
                // Error responses are not tracked, but both kinds of failure show the same retry
                // popup.
                if (!(e is HttpCodeException))
                {
                    Crashes.TrackError(e);
                }
                IsRetryVisible = true;
                RetryEnabled = true;
                RetryMessage = Messages.GenericError;
                // Retrying reruns the whole load, including the country list and the connectivity
                // check.
                RetryPopupCommand = new Command(async () => await LoadNameAndAddress());
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Saves the name and address; the handlers below decide what follows.
        /// </summary>
        protected async Task UpdateAddress()
        {
            try
            {
                var userInfo = new UserInfo
                {
                    Title = Title,
                    FirstName = FirstName,
                    LastName = LastName
                };
                // The bound Address object is sent as it is, together with a new UserInfo built
                // from the three name properties.
                await NameAndAddressService.UpdateNameAndAddressAsync(GlobalResources.Instance.Username, new CheckoutData { UserInfo = userInfo, Address = Address });

                // Checkout sends the name from the login data, so it is kept in step here.
                var customerLoginData = GlobalResources.Instance.CustomerLoginData;
                // The update is skipped when no login data is held.
                if (customerLoginData != null)
                {
                    customerLoginData.Title = Title;
                    customerLoginData.FirstName = FirstName;
                    customerLoginData.LastName = LastName;
                }

                // The success handler is awaited inside the try block, so an exception thrown by
                // an override is caught by HandleCallException.
                await HandleAddressUpdateSuccess();
            }
            catch (HttpCodeException e)
            {
                HandleAddressUpdateFailure(e);
            }
            catch (Exception e)
            {
                HandleCallException(e);
            }
        }

        public virtual void HandleAddressUpdateFailure(HttpCodeException e)
        {
            IsRetryVisible = true;
            // Unlike the load failure, the popup here is shown with RetryEnabled false and no
            // retry command is set.
            RetryEnabled = false;
            RetryMessage = Messages.AddressPageRetry;
        }

        public virtual void HandleCallException(Exception e)
        {
            Crashes.TrackError(e);
            IsRetryVisible = true;
            RetryEnabled = false;
            RetryMessage = Messages.GenericError;
        }

        /// <summary>
        /// By default this completes at once, so the base class does nothing after a successful
        /// save.
        /// </summary>
        public virtual Task HandleAddressUpdateSuccess()
        {
            return Task.CompletedTask;
        }

        #region MEMBERS
        public string Title
        {
            get { return _title; }
            set
            {
                _title = value;
                OnPropertyChanged("Title");
            }
        }

        public string FirstName
        {
            get { return _firstName; }
            set
            {
                _firstName = value;
                OnPropertyChanged("FirstName");
            }
        }

        public string LastName
        {
            get { return _lastName; }
            set
            {
                _lastName = value;
                OnPropertyChanged("LastName");
            }
        }

        /// <summary>
        /// The view binds the address lines as Address.AddressLine1 and so on.
        /// </summary>
        public Address Address
        {
            // Replacing the whole object raises "Address". Changes to its individual lines are not
            // raised by this class.
            get { return _address; }
            set
            {
                _address = value;
                OnPropertyChanged("Address");
            }
        }

        public IList<Country> Countries
        {
            get { return _countries; }
            set
            {
                _countries = value;
                OnPropertyChanged("Countries");
            }
        }

        /// <summary>
        /// The chosen country is stored in the address as its code.
        /// </summary>
        public Country SelectedCountry
        {
            get { return _selectedCountry; }
            set
            {
                _selectedCountry = value;
                // Setting null clears Address.Country. The code is written into whichever Address
                // object is current at that moment.
                Address.Country = value?.Code;
                OnPropertyChanged("SelectedCountry");
            }
        }

        public bool IsFirstNameValid
        {
            get { return _isFirstNameValid; }
            set
            {
                _isFirstNameValid = value;
                OnPropertyChanged("IsFirstNameValid");
                // CanProceed is computed and has no setter, so each flag has to announce it for
                // bindings to update.
                OnPropertyChanged("CanProceed");
            }
        }

        public bool IsLastNameValid
        {
            get { return _isLastNameValid; }
            set
            {
                _isLastNameValid = value;
                OnPropertyChanged("IsLastNameValid");
                OnPropertyChanged("CanProceed");
            }
        }

        public bool IsAddressLine1Valid
        {
            get { return _isAddressLine1Valid; }
            set
            {
                _isAddressLine1Valid = value;
                OnPropertyChanged("IsAddressLine1Valid");
                OnPropertyChanged("CanProceed");
            }
        }

        public bool IsCityValid
        {
            get { return _isCityValid; }
            set
            {
                _isCityValid = value;
                OnPropertyChanged("IsCityValid");
                OnPropertyChanged("CanProceed");
            }
        }

        public bool IsPostcodeValid
        {
            get { return _isPostcodeValid; }
            set
            {
                _isPostcodeValid = value;
                OnPropertyChanged("IsPostcodeValid");
                OnPropertyChanged("CanProceed");
            }
        }

        public bool IsCountryValid
        {
            get { return _isCountryValid; }
            set
            {
                _isCountryValid = value;
                OnPropertyChanged("IsCountryValid");
                OnPropertyChanged("CanProceed");
            }
        }

        /// <summary>
        /// True once the view's validators report every required field valid (title, address
        /// line 2 and state are optional).
        /// </summary>
        public bool CanProceed => IsFirstNameValid && IsLastNameValid && IsAddressLine1Valid && IsCityValid && IsPostcodeValid && IsCountryValid;
        #endregion
    }
}
