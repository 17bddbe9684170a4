/*
 * Common state and hooks for every view model. Pages call SendAppearing and SendDisappearing. The
 * first appearance runs Initialize once, tracked by Initialized. The constructor subscribes to the
 * static Connectivity.ConnectivityChanged event, which hides the failed-connection popup once
 * internet access returns. Cleanup removes that subscription. Bindable properties for the title,
 * busy flag, retry popup and tap-to-refresh view raise PropertyChanged with literal names.
 * Subclasses fill the retry properties when a load fails, as NameAndAddressViewModel does.
 */
using Microsoft.AppCenter.Crashes;
using BrineNo.Exceptions;
using BrineNo.Interfaces;
using BrineNo.RestService;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace BrineNo.ViewModels.Base
{
    /// <summary>
    /// Base of every view model: page title, busy flag, the connection and retry popups, the
    /// tap-to-refresh view, and the appearing/disappearing hooks that BaseContentPage forwards.
    /// </summary>
    public class BaseViewModel : INotifyPropertyChanged, ICleanup
    {
        private string _pageTitle;
        private bool _isBusy;
        private bool _isFailedConnectionPopUpVisible;
        private bool _isRetryVisible;
        private string _retryMessage;
        private bool _retryEnabled;
        private ICommand _retryPopupCommand;
        private object _retryPopupCommandParameter;
        private ICommand _tapToRefreshViewCommand;
        private string _tapToRefreshViewMessage;
        private bool _tapToRefreshAvailable;
        /// <summary>
        /// Set after the first Initialize, and the gate that stops it from running again.
        /// </summary>
        private bool _initialized;

        public event PropertyChangedEventHandler PropertyChanged;

        public BaseViewModel()
        {
            // The popup is only hidden here. Showing it is left to subclasses that find no
            // connection.
            DismissPopupCommand = new Command(() => IsFailedConnectionPopUpVisible = false);

            // Removed again in Cleanup.
            Connectivity.ConnectivityChanged += HandleConnectivityChanged;
        }

        /// <summary>
        /// Called by the page each time it appears.
        /// </summary>
        public void SendAppearing()
        {
            OnAppearing();
        }

        /// <summary>
        /// Called by the page each time it disappears.
        /// </summary>
        public void SendDisappearing()
        {
            OnDisappearing();
        }

        /// <summary>
        /// Runs Initialize on the first appearance. Initialize itself leaves Initialized alone, so
        /// a view model that sets it only after loading keeps that meaning.
        /// </summary>
        protected virtual void OnAppearing()
        {
            // Trace: on the first appearance Initialized is false, so Initialize runs and
            // Initialized becomes true, and later appearances skip this block. A subclass that
            // sets Initialized back to false makes the next appearance run Initialize again.
            if (!Initialized)
            {
                Initialize();
                Initialized = true;
            }
        }

        protected virtual void OnDisappearing()
        {
        }

        protected virtual void Initialize()
        {
        }

        public virtual void Cleanup()
        {
            // Connectivity.ConnectivityChanged is static, so a view model that is never cleaned up
            // stays subscribed and reachable through that event.
            Connectivity.ConnectivityChanged -= HandleConnectivityChanged;
        }

        /// <summary>
        /// The connection popup is hidden once internet access returns.
        /// </summary>
        protected virtual void HandleConnectivityChanged(object sender, ConnectivityChangedEventArgs args)
        {
            // Other access levels leave the popup as it is. This handler never shows the popup.
            if (args.NetworkAccess == NetworkAccess.Internet)
            {
                IsFailedConnectionPopUpVisible = false;
            }
        }

        /// <summary>
        /// Fetches the login data again so a newly verified account shows as activated. Failures
        /// are swallowed; the old data stays in place.
        /// </summary>
        protected async Task CheckAccountVerification(string username)
        {
            try
            {
                // The service stores the fresh data in GlobalResources.
                await UserService.GetCustomerLoginDataAsync(username);
            }
            catch (HttpCodeException)
            {
            }
            catch (Exception e)
            {
                Crashes.TrackError(e);
            }
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // When propertyName is omitted, CallerMemberName supplies the name of the calling
            // property.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #region MEMBERS
        public string PageTitle
        {
            get { return _pageTitle; }
            set
            {
                _pageTitle = value;
                OnPropertyChanged("PageTitle");
            }
        }

        /// <summary>
        /// There is no guard in the setter. Subclasses such as AlertCarouselViewModel and
        /// ForgottenPasswordViewModel read it as a re-entry check before starting a request.
        /// </summary>
        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                _isBusy = value;
                OnPropertyChanged("IsBusy");
            }
        }

        public bool IsFailedConnectionPopUpVisible
        {
            get { return _isFailedConnectionPopUpVisible; }
            set
            {
                _isFailedConnectionPopUpVisible = value;
                OnPropertyChanged("IsFailedConnectionPopUpVisible");
            }
        }

        /// <summary>
        /// The setter is protected, so a subclass may replace the default dismiss action.
        /// </summary>
        public ICommand DismissPopupCommand { get; protected set; }

        public bool IsRetryVisible
        {
            get { return _isRetryVisible; }
            set
            {
                _isRetryVisible = value;
                OnPropertyChanged("IsRetryVisible");
            }
        }

        public string RetryMessage
        {
            get { return _retryMessage; }
            set
            {
                _retryMessage = value;
                OnPropertyChanged("RetryMessage");
            }
        }

        /// <summary>
        /// A subclass sets this to true when RetryPopupCommand can reload, and to false when the
        /// popup only reports a failure, as NameAndAddressViewModel does.
        /// </summary>
        public bool RetryEnabled
        {
            get { return _retryEnabled; }
            set
            {
                _retryEnabled = value;
                OnPropertyChanged("RetryEnabled");
            }
        }

        /// <summary>
        /// This holds whatever the retry popup should run. NameAndAddressViewModel points it at its
        /// own load method.
        /// </summary>
        public ICommand RetryPopupCommand
        {
            get { return _retryPopupCommand; }
            set
            {
                _retryPopupCommand = value;
                OnPropertyChanged("RetryPopupCommand");
            }
        }

        public object RetryPopupCommandParameter
        {
            get { return _retryPopupCommandParameter; }
            set
            {
                _retryPopupCommandParameter = value;
                OnPropertyChanged("RetryPopupCommandParameter");
            }
        }

        public ICommand TapToRefreshViewCommand
        {
            get { return _tapToRefreshViewCommand; }
            set
            {
                _tapToRefreshViewCommand = value;
                OnPropertyChanged("TapToRefreshViewCommand");
            }
        }

        public string TapToRefreshViewMessage
        {
            get { return _tapToRefreshViewMessage; }
            set
            {
                _tapToRefreshViewMessage = value;
                OnPropertyChanged("TapToRefreshViewMessage");
            }
        }

        public bool TapToRefreshAvailable
        {
            get { return _tapToRefreshAvailable; }
            set
            {
                _tapToRefreshAvailable = value;
                OnPropertyChanged("TapToRefreshAvailable");
            }
        }

        public bool Initialized
        {
            get { return _initialized; }
            // The setter is protected, so only subclasses and OnAppearing change it.
            protected set
            {
                _initialized = value;
                OnPropertyChanged("Initialized");
            }
        }

        /// <summary>
        /// Device.Idiom is read on every get. No change notification is raised for these two
        /// properties.
        /// </summary>
        public bool IsPhone => Device.Idiom == TargetIdiom.Phone;

        public bool IsTablet => Device.Idiom == TargetIdiom.Tablet;
        #endregion
    }
}
