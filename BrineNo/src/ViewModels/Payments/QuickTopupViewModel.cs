using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.AppCenter.Crashes;
using BrineNo.Exceptions;
using BrineNo.Models;
using BrineNo.Models.Payments;
using BrineNo.Resources;
using BrineNo.Resources.Messages;
using BrineNo.RestService;
using BrineNo.ViewModels.Base;
using BrineNo.Views;
using BrineNo.Views.Home;
using BrineNo.Views.Payments;
using Xamarin.Forms;

namespace BrineNo.ViewModels.Payments
{
    /// <summary>
    /// Lets the customer top up one purse of the selected account, prefilling the amount owed and
    /// remembering the last purse topped up for each site and account.
    /// </summary>
    public class QuickTopupViewModel : BaseViewModel
    {
        private ObservableCollection<PurseListItem> _purses;
        private PurseListItem _selectedPurse;
        private decimal _amount;


        public QuickTopupViewModel()
        {    
            PageTitle = Messages.QuickTopupPageTitle;

            // initialize load more button message
            RetryMessage = Messages.PurseListPageRetryMessage;

            // Checkout can only run while no load or checkout is in progress and the customer's
            // login is activated.
            CheckoutCommand = new Command(async () => await CheckoutAsync(), () => !IsBusy && GlobalResources.Instance.CustomerLoginData.Activated);
            // IsBusy decides whether checkout can run, so the button is told when it changes.
            PropertyChanged += (sender, e) => { if (e.PropertyName == nameof(IsBusy)) ((Command)CheckoutCommand).ChangeCanExecute(); };
            TapToRefreshViewCommand = new Command(async () => await LoadPurses());


            // A change of selected account empties the list at once, so purses of the old account
            // are not shown while the new ones load.
            MessagingCenter.Subscribe<object, ItemListType>(this, AppConstants.SELECTED_ACCOUNT_CHANGED, async (sender, itemListType) =>//note itemlist type not needed for topup
            {
                // Purses is still null when the first load has not succeeded.
                Purses?.Clear();
                OnPropertyChanged(nameof(Purses));
                await LoadPurses();

            });
        }


        protected override void Initialize()
        {
            base.Initialize();
            // Posted to the main thread so page initialisation does not wait for the server, and
            // this load and one started by a change of account set the list on the UI thread in turn.
            Device.BeginInvokeOnMainThread(async () => await LoadPurses());
        }

        public override void Cleanup()
        {
            base.Cleanup();

            // Unsubscribing here releases the messaging subscription, so a cleaned-up view model
            // no longer reloads on account changes.
            MessagingCenter.Unsubscribe<object, ItemListType>(this, AppConstants.SELECTED_ACCOUNT_CHANGED);
        }

        public ICommand CheckoutCommand { get; protected set; }

        public ObservableCollection<PurseListItem> Purses
        {
            get => _purses;
            set
            {
                _purses = value;
                OnPropertyChanged(nameof(Purses));
            }
        }

        public PurseListItem SelectedPurse
        {
            get => _selectedPurse;
            set
            {
                _selectedPurse = value;
                // A null selection leaves Amount unchanged.
                if (_selectedPurse != null)
                {
                    // Amount is in main currency, the balance is in minor currency
                    Amount = _selectedPurse.Balance < 0 ? decimal.Parse((-_selectedPurse.Balance).ToString()) / new decimal(100) : decimal.Zero;
                }

                OnPropertyChanged(nameof(SelectedPurse));
            }
        }

        public decimal Amount
        {
            get => _amount;
            set
            {
                _amount = value;
                OnPropertyChanged(nameof(Amount));
            }
        }

        private async Task CheckoutAsync()
        {
            IsBusy = true;

            try
            {
                // selected purse must not be null
                if (SelectedPurse != null)
                {
                    // check for internet
                    if (!GlobalResources.Instance.IsConnected)
                        IsFailedConnectionPopUpVisible = true;                
                    else
                    {
                        // request for the mobile equivalent of AddPurseToBasket - AddPurseToBasketAsync
                        BasketValidationData result = await TransactionService.AddPurseToBasketAsync(
                            SelectedPurse.ItemID, 
                            // Convert amount to minor currency
                            (int)(Amount * new decimal(100)),
                            true);

                        // check if result is null
                        if (result == null)
                        {
                            await Application.Current.MainPage
                                .DisplayAlert(string.Empty, Messages.QuickPayViewFailedBasket, Messages.MiscOk);
                        }
                        else if (result.IsError) // check if result is error
                        {
                            await Application.Current.MainPage
                                .DisplayAlert(string.Empty, result.ErrorMessage, Messages.MiscOk);
                        }
                        else if (result.IsWarning) // check if result is warning
                        {
                            await Application.Current.MainPage
                                .DisplayAlert(string.Empty, result.WarningMessage, Messages.MiscOk);
                        }
                        else
                        {
                            // remember selected purse
                            var propKey = GetLastPursePropertyKey(GlobalResources.Instance.SelectedAccount.SiteID, GlobalResources.Instance.SelectedAccount.AccountID);
                            // The purse is remembered only after the basket accepts it, so a
                            // failed or warned checkout does not change the restored purse.
                            Application.Current.Properties[propKey] = SelectedPurse.ItemID;

                            // get mobile basket group item
                            var mobileBasketGroupItem = result.MobileBasket.BasketItemGroups[0];
                            
                            // go to checkout address page
                            await ((RootMasterDetailPage)Application.Current.MainPage).Detail.Navigation
                                .PushAsync(new CheckoutAddressPage(mobileBasketGroupItem, true));
                        }
                    }
                }
                else // show that purse is not selected
                {
                    await Application.Current.MainPage
                        .DisplayAlert(string.Empty, Messages.QuickTopupPageNoneSelected, Messages.MiscOk);
                }
            }
            catch (HttpCodeException)
            {
                await Application.Current.MainPage
                    .DisplayAlert(string.Empty, Messages.QuickPayViewFailedBasket, Messages.MiscOk);
            }
            catch (System.Exception e)
            {
                // handle other exceptions
                await Application.Current.MainPage
                    .DisplayAlert(string.Empty, Messages.QuickPayViewFailedBasket, Messages.MiscOk);

                // report error to AppCenter for investigation
                Crashes.TrackError(e);
            }
            finally
            {
                // Runs on every path, so the checkout command is always re-enabled after an error.
                IsBusy = false;
            }
        }

        private async Task LoadPurses()
        {
            // set busy indicator
            IsBusy = true;

            try
            {
                // check connection             
                if (GlobalResources.Instance.IsConnected)
                {
                   // Result is assumed non-null; a null would fall to the general catch and only
                   // be tracked.
                   var result = await PurseService.GetAllPursesForCurrentSelectedAccountAsync();

                    // populate list
                    Purses = new ObservableCollection<PurseListItem>(result.OrderBy(p => p.Name).ToList());

                    // restore last purse
                    var propKey = GetLastPursePropertyKey(GlobalResources.Instance.SelectedAccount.SiteID, GlobalResources.Instance.SelectedAccount.AccountID);
                    // The last purse is restored only if it is still in the list; otherwise the
                    // first purse by name is selected, or none when the list is empty.
                    if (Application.Current.Properties.ContainsKey(propKey))
                    {
                        // The stored value is cast straight to int, so the property must hold the
                        // purse ItemID as an int.
                        int index = Purses.ToList().FindIndex(p => p.ItemID == (int)Application.Current.Properties[propKey]);
                        if (index != -1)
                            SelectedPurse = Purses.ElementAt(index);
                        else
                            SelectedPurse = Purses.Count > 0 ? Purses.ElementAt(0) : null;
                    }
                    else
                        SelectedPurse = Purses.Count > 0 ? Purses.ElementAt(0) : null;
                }
                else
                {
                    IsFailedConnectionPopUpVisible = true;
                }

                // Also runs after a failed connection check, so the empty-list screen reflects
                // whatever purses are currently held.
                ProcessItemQuantity();
                IsRetryVisible = false;
            }
            catch (HttpCodeException e)
            {
                // Failures keep the current list and only set the refresh screen, so purses
                // already shown stay visible.
                HandleRequestFailure(e);
            }
            catch (System.Exception e)
            {
                Crashes.TrackError(e);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// shows items status and quantity
        /// </summary>
        protected void ProcessItemQuantity()
        {
            // An empty list, or none loaded yet, shows the refresh screen with a "no purses" message
            // and enables retry.
            if (Purses?.Count > 0)
            {
                // hide any tap to refresh screen
                TapToRefreshAvailable = false;
            }
            else
            {
                // show retry button and tap to refresh screen
                RetryEnabled = true;
                TapToRefreshAvailable = true;
                TapToRefreshViewMessage = Messages.PurseListPageNoPursesAvailable;
            }
        }
        
        /// <summary>
        /// Handles the item request failed event
        /// </summary>
        public virtual void HandleRequestFailure(HttpCodeException e)
        {            
            // set tap to refresh message
            TapToRefreshViewMessage = Messages.ItemListPageTapToRefreshMessage;

            // hide retry button if retry is not enabled
            RetryEnabled = e.ShouldRetry;

            if (RetryEnabled)
            {
                TapToRefreshAvailable = true;
            }
            else
            {
                // When retry is not allowed, the refresh screen stays available only if some
                // purses are already listed.
                TapToRefreshAvailable = Purses?.Count > 0;
            }
        }

        private string GetLastPursePropertyKey(int siteID, int accountID)
        {
            // The key includes site and account so each account remembers its own last purse; for
            // site 3 and account 42 the key is "LastPurseQuickTopup,3,42".
            return $"LastPurseQuickTopup,{siteID},{accountID}";
        }

    }
}
