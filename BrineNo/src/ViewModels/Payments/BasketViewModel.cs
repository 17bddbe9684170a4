/*
 * Drives the basket page: it decides when checkout may start, checks the basket with the server
 * before moving to a checkout page, and opens an edit view for a tapped item. CheckoutCommand's
 * can-execute reads the shared GlobalResources singleton and IsBusy, and is re-evaluated by change
 * handlers on both the singleton and this view model. If the server flags a basket error, the
 * checkout replaces the active basket and refreshes accounts instead of going on. Every appearance
 * after the first reloads the full basket.
 */
using BrineNo.Models.Payments;
using BrineNo.Resources;
using BrineNo.Resources.Messages;
using BrineNo.RestService;
using BrineNo.Utility;
using BrineNo.ViewModels.Base;
using BrineNo.Views.Base;
using BrineNo.Views.Home;
using BrineNo.Views.Payments;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace BrineNo.ViewModels.Payments
{
    public class BasketViewModel : BaseViewModel
    {
        /// <summary>
        /// One edit view serves all items; each tap loads the chosen item into it before showing
        /// it.
        /// </summary>
        private readonly BasketEditView _basketEdit;
        /// <summary>
        /// True only until the first OnAppearing, so the first appearance skips the basket reload
        /// and every later one performs it.
        /// </summary>
        private bool _firstload = true;
        public BasketViewModel(BasketEditView basketEdit)
        {
            _basketEdit = basketEdit;
            PageTitle = Messages.BasketPageTitle;

            // The converter's result is cast to bool, so it must return a bool for the basket
            // items.
            ValidBasketConverter validBasketConverter = new ValidBasketConverter();
            // Checkout is allowed only when the page is not busy, the basket converts as valid and
            // the customer is activated.
            CheckoutCommand = new Command(async () => await DoLoadCheckout(),
                () => !IsBusy && (bool) validBasketConverter.Convert(GlobalResources.Instance.BasketItems,null,null,null) && GlobalResources.Instance.CustomerLoginData.Activated);

            ItemSelected = new Command<object>(async item => await ShowItemEditScreen((TransactionItem)item), item => !IsBusy);

            // The basket, the login data and IsBusy decide whether checkout can run, so it is
            // re-evaluated whenever they change.
            GlobalResources.Instance.PropertyChanged += OnGlobalResourcesChanged;
            PropertyChanged += OnGlobalResourcesChanged;
        }

        private void OnGlobalResourcesChanged(object sender, PropertyChangedEventArgs e)
        {
            ((Command)CheckoutCommand).ChangeCanExecute();
        }

        /// <summary>
        /// The singleton's event holds a reference to this handler, so unsubscribing here stops it
        /// keeping this view model alive and calling ChangeCanExecute.
        /// </summary>
        public override void Cleanup()
        {
            base.Cleanup();
            GlobalResources.Instance.PropertyChanged -= OnGlobalResourcesChanged;
        }

        protected override void Initialize()
        {
            base.Initialize();
            _basketEdit.Initialize();
        }

        #region MEMEBERS

        public ICommand CheckoutCommand { get; protected set; }

        private async Task DoLoadCheckout()
        {
            try
            {
                IsBusy = true;
                IsRetryVisible = false;

                if (GlobalResources.Instance.IsConnected)
                {
                    CheckoutValidationData validationData = await TransactionService.CheckBasketValidityAsync();
                    if (validationData.BasketError)
                    {
                        // The basket is cleared first, so the assignment of the server's basket
                        // always changes the value from null.
                        GlobalResources.Instance.ActiveBasket = null;
                        GlobalResources.Instance.ActiveBasket = validationData.MobileBasket;
                        // The site is captured before the refresh so the refreshed selection can
                        // be compared with it.
                        int currentSiteID = GlobalResources.Instance.SelectedAccount.SiteID;
                        await App.RefreshJoinedAccountsOnlineAsync();
                        if (GlobalResources.Instance.SelectedAccount == null || GlobalResources.Instance.SelectedAccount.SiteID != currentSiteID)
                        {
                            // The alert is posted to the main thread and not awaited, so the pop
                            // to home runs without waiting for OK.
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                await Application.Current.MainPage.DisplayAlert(Messages.BasketChange, Messages.BasketChangeReason, Messages.AlertOK);
                            });
                            await ((BaseNavigationPage)((RootMasterDetailPage)Application.Current.MainPage).Detail).PopToHome();
                        }
                        // Every basket-error case ends here, leaving the user on the basket page
                        // with the server's basket unless the site changed.
                        return;
                    }
                }
                else
                {
                    IsFailedConnectionPopUpVisible = true;
                    return;
                }

                // Two or more groups open the multiple checkout page; exactly one opens the
                // address page for group 0.
                if (GlobalResources.Instance.ActiveBasket.BasketItemGroups.Count > 1)
                {
                    await ((RootMasterDetailPage)Application.Current.MainPage).Detail.Navigation.PushAsync(new MultipleCheckoutPage());
                }
                else
                {
                    await ((RootMasterDetailPage)Application.Current.MainPage).Detail.Navigation.PushAsync(new CheckoutAddressPage(GlobalResources.Instance.ActiveBasket.BasketItemGroups[0]));
                }
            }
            catch (Exceptions.HttpCodeException)
            {
                IsRetryVisible = true;
                RetryEnabled = false;
                RetryMessage = Messages.BasketPageError;
                return;
            }
            catch (Exception e)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(e);
                IsRetryVisible = true;
                RetryEnabled = false;
                RetryMessage = Messages.BasketPageError;
            }
            finally
            {
                // Runs on every path, including the early returns, and through PropertyChanged
                // re-evaluates whether checkout can run.
                IsBusy = false;
            }
        }

        public ICommand ItemSelected { get; protected set; }

        public async Task ShowItemEditScreen(TransactionItem transactionItem)
        {
            _basketEdit.SetTransactionItem(transactionItem);
            await _basketEdit.ShowView();
        }

        /// <summary>
        /// Group headers are shown only when the basket has more than one item group.
        /// </summary>
        public bool ShouldDisplayHeaders
        {
            get
            {
                return GlobalResources.Instance.ActiveBasket.BasketItemGroups != null && GlobalResources.Instance.ActiveBasket.BasketItemGroups.Count > 1;
            }
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            if (!GlobalResources.Instance.CustomerLoginData.Activated)
            {
                await CheckAccountVerification(GlobalResources.Instance.Username);
            }
            if (_firstload)
            {
                _firstload = false;
            }
            else
            {
                // Marking busy during the reload also disables checkout until the refreshed basket
                // is in place.
                IsBusy = true;
                await GlobalResources.Instance.RefreshFullBasketAsync();
                IsBusy = false;
            }
        }
        #endregion
    }
}
